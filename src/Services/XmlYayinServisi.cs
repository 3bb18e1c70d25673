/*
 * Prepares product data for server-built XML feeds and uploads it, keeping per-XML settings in a
 * JSON file beside the executable and manual add/remove picks in a local SQLite table. Every
 * server call goes through IstekAsync. Calls that return account state are decoded by DurumCoz,
 * and their XML list is saved by ListeyiKaydet, which also drops settings of XMLs the server no
 * longer lists. Publishing scans the product database with UrunleriTara and streams each eligible
 * product as one JSON line into a gzip temp file. DosyadanYukleAsync then sends that file in
 * 500-line chunks between start and finish calls and drives server-side production to the end. One
 * SemaphoreSlim serializes deletion, manual publishing and per-XML background uploads, and one
 * lock object guards every read-modify-write of the settings file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// XML yayınlama: XML dosyasını sunucu üretir; bu masaüstü uygulamasının görevi, gidecek
    /// ürünleri yerelden hazırlayıp sunucuya yüklemektir.
    ///
    /// Elle eklenen / çıkarılan ürün seçimleri bu kullanıcının kendi yerel veritabanındaki
    /// xml_secimleri tablosunda tutulur.
    /// </summary>
    public static class XmlYayinServisi
    {
        /// <summary>
        /// The single endpoint for every request here; actions are told apart only by the "action"
        /// field of the posted JSON body.
        /// </summary>
        private const string ApiUrl = "https://xml-yayin.example/xml_yayin.php";

        /// <summary>Bir istekte gidecek ürün sayısı.</summary>
        private const int ParcaBoyutu = 500;

        public const int KontrolDakikasi = 60;

        #region XML başına yerel ayarlar

        /// <summary>
        /// Every settings-file access takes this lock. DosyaGuncelle holds it while calling
        /// DosyaOku and DosyaYaz, which take it again; this works because a C# lock can be
        /// re-entered by the thread that already holds it.
        /// </summary>
        static readonly object _dosyaKilidi = new object();
        /// <summary>Set by DosyaOku when the file exists but could not be read; guarded by _dosyaKilidi.</summary>
        static bool _okumaHatasi;
        /// <summary>
        /// Resolved against the application's base directory, not the current working directory.
        /// </summary>
        private static string AyarYolu
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xml_yayinlari.json"); }
        }

        /// <summary>
        /// Local settings of one XML, stored under its id in AyarDosyasi.Yayinlar. KarOrani and
        /// SabitKar feed Karli, the Son* fields record the last upload and the last full count, and
        /// Otomatik lets ArkaPlanAsync handle the XML.
        /// </summary>
        public sealed class Ayar
        {
            /// <summary>
            /// Percent markup applied by Karli after SabitKar is added: 20 means a factor of 1.2.
            /// </summary>
            public decimal KarOrani;
            public decimal SabitKar;
            public DateTime SonYukleme;
            /// <summary>
            /// Written only from a fully counted scan, by TaramaKaydet or DosyadanYukleAsync.
            /// ArkaPlanAsync compares SonLimit with the server limit and forces a full count when
            /// they differ.
            /// </summary>
            public int SonToplam, SonKesilen, SonLimit;
            /// <summary>
            /// Time of the last full count; ArkaPlanAsync forces a full count once this is 12 hours
            /// old.
            /// </summary>
            public DateTime SonSayim;
            /// <summary>
            /// Defaults to true, so a newly created settings entry is picked up by the background
            /// round unless it is switched off.
            /// </summary>
            public bool Otomatik = true;
            /// <summary>
            /// Suppliers whose eligible products all go in automatically; products of other
            /// suppliers enter only when manually added.
            /// </summary>
            public List<string> Tedarikciler = new List<string>();
            /// <summary>
            /// When true, products with stock at or below zero are left out unless they were added
            /// by hand.
            /// </summary>
            public bool YalnizStoklu = true;
            /// <summary>
            /// Enters the scan digest as "o|" or "k|" and is sent to the server at upload start.
            /// </summary>
            public bool OrijinalResim = true;
            /// <summary>
            /// Hex SHA1 digest of the last uploaded scan; ArkaPlanAsync skips an upload when a new
            /// scan gives the same value within 12 hours.
            /// </summary>
            public string SonOzet = "";
            /// <summary>
            /// Cleared by a successful upload and set by the background round, prefixed with the
            /// time of failure.
            /// </summary>
            public string SonHata = "";
        }

        /// <summary>
        /// Id and name of an XML cached from the last server reply, so KayitliListe can show the
        /// list without a request.
        /// </summary>
        public sealed class YayinOzeti
        {
            public int Id;
            public string Ad = "";
        }

        public sealed class AyarDosyasi
        {
            /// <summary>
            /// Time of the last successful background status call or upload.
            /// </summary>
            public DateTime SonCanli;
            /// <summary>
            /// Keyed by XML id; ListeyiKaydet removes keys the server no longer reports.
            /// </summary>
            public Dictionary<int, Ayar> Yayinlar = new Dictionary<int, Ayar>();
            public List<YayinOzeti> Liste = new List<YayinOzeti>();
        }

        #endregion

        #region XML seçimleri, yerel (SQLite)

        /// <summary>Taranan seçimler, ürün yayınlama ile aynı şekilde yerel SQLite'ta tutulur.</summary>
        private static SQLiteConnection SecimAc()
        {
            // The selections database is a separate file in the base directory, apart from the
            // product database opened through DbYardim.SqliteAc.
            string dosya = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xml_yayin.sqlite");
            // WAL mode lets readers continue while a writer commits, and the busy timeout asks
            // SQLite to wait up to 15000 ms on a locked database rather than fail at once.
            SQLiteConnection conn = new SQLiteConnection(
                "Data Source=" + dosya + ";Version=3;Journal Mode=WAL;BusyTimeout=15000");
            conn.Open();
            // The table is created on every open, so each caller works on a fresh install. The
            // primary key allows one state per product per XML, which is why SecimYaz can use
            // INSERT OR REPLACE to flip a product between added and removed.
            using (SQLiteCommand cmd = new SQLiteCommand(
                "CREATE TABLE IF NOT EXISTS xml_secimleri (yayin_id INTEGER NOT NULL, "
                + "kaynak_adi TEXT NOT NULL, urun_kodu TEXT NOT NULL, durum INTEGER NOT NULL, "
                + "zaman TEXT NOT NULL, PRIMARY KEY (yayin_id, kaynak_adi, urun_kodu))", conn))
            {
                cmd.ExecuteNonQuery();
            }
            // The connection is returned open; the caller owns it and must dispose it, as every
            // method here does with using.
            return conn;
        }

        /// <summary>Bir birleşik anahtarı '|' işaretinden ayırır (urun_tablosu ile aynı biçim).</summary>
        static bool AnahtarAyir(string anahtar, out string kaynak, out string kod)
        {
            // Example: "Tedarikci A|ABC-1" gives kaynak "Tedarikci A" and kod "ABC-1"; "A|B|C"
            // gives "A" and "B|C" because only the first bar splits.
            kaynak = kod = "";
            int i = (anahtar ?? "").IndexOf('|');
            // Covers both a missing bar (-1) and a bar at the start (0), where the source would be
            // empty.
            if (i <= 0) return false;
            kaynak = anahtar.Substring(0, i).Trim();
            kod = anahtar.Substring(i + 1).Trim();
            // Both parts must be non-empty after trimming, so "A| " fails.
            return kaynak.Length > 0 && kod.Length > 0;
        }

        /// <summary>
        /// Raised after writes, deletes and clears of selections and after XML deletion, so open
        /// views can reload; YayinSeciminiSil on its own does not raise it.
        /// </summary>
        public static event Action SecimDegisti;

        /// <summary>Seçtiği ürünleri yerel veritabanına yazar.</summary>
        public static int SecimYaz(int yayinId, IEnumerable<string> anahtarlar, bool ekle)
        {
            // Counts keys whose statement changed a row; keys that AnahtarAyir rejects are neither
            // written nor counted.
            int n = 0;
            using (SQLiteConnection conn = SecimAc())
            using (SQLiteTransaction tx = conn.BeginTransaction())
            using (SQLiteCommand cmd = new SQLiteCommand(
                "INSERT OR REPLACE INTO xml_secimleri (yayin_id, kaynak_adi, urun_kodu, durum, zaman) "
                + "VALUES (@y, @k, @u, @d, @z)", conn, tx))
            {
                // Parameters are created once and only their values change per key, so one
                // prepared statement serves the whole batch inside one transaction.
                cmd.Parameters.AddWithValue("@y", yayinId);
                SQLiteParameter pk = cmd.Parameters.Add("@k", DbType.String);
                SQLiteParameter pu = cmd.Parameters.Add("@u", DbType.String);
                cmd.Parameters.AddWithValue("@d", ekle ? 1 : 0);
                // One timestamp for the whole batch; this format sorts correctly as text, which
                // the ORDER BY zaman DESC in SecimListesi relies on.
                cmd.Parameters.AddWithValue("@z", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                foreach (string a in anahtarlar)
                {
                    string k, u;
                    if (!AnahtarAyir(a, out k, out u)) continue;
                    pk.Value = k;
                    pu.Value = u;
                    n += cmd.ExecuteNonQuery() > 0 ? 1 : 0;
                }
                // A single commit makes the batch all-or-nothing: if a statement throws first,
                // disposing the uncommitted transaction rolls it back and the event below is not
                // raised.
                tx.Commit();
            }
            // Raised after the connection has been closed, so handlers can read the new state at
            // once.
            if (SecimDegisti != null) SecimDegisti();
            return n;
        }

        /// <summary>Bir XML'in seçimlerini (anahtar → 1 ekle / 0 çıkar) döndürür.</summary>
        public static Dictionary<string, int> SecimOku(int yayinId)
        {
            // Keys are rebuilt as "source|code", the format AnahtarAyir parses, with an
            // ignore-case comparer so UrunUygun lookups match regardless of letter case.
            Dictionary<string, int> sonuc = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteConnection conn = SecimAc())
            using (SQLiteCommand cmd = new SQLiteCommand(
                "SELECT kaynak_adi, urun_kodu, durum FROM xml_secimleri WHERE yayin_id = @y", conn))
            {
                cmd.Parameters.AddWithValue("@y", yayinId);
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        sonuc[r.GetString(0) + "|" + r.GetString(1)] = Convert.ToInt32(r.GetValue(2), CultureInfo.InvariantCulture);
                }
            }
            return sonuc;
        }

        /// <summary>Tüm XML'lerin seçimlerini bir kere okur (XML Yayını listesi acilir).</summary>
        public static Dictionary<int, Dictionary<string, int>> SecimTumu()
        {
            // One query for all XMLs instead of one per XML; an inner dictionary is created on the
            // first row of each id, so XMLs without selections are absent rather than empty.
            Dictionary<int, Dictionary<string, int>> sonuc = new Dictionary<int, Dictionary<string, int>>();
            using (SQLiteConnection conn = SecimAc())
            using (SQLiteCommand cmd = new SQLiteCommand(
                "SELECT yayin_id, kaynak_adi, urun_kodu, durum FROM xml_secimleri", conn))
            using (SQLiteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    int id = Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture);
                    Dictionary<string, int> d;
                    if (!sonuc.TryGetValue(id, out d)) sonuc[id] = d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    d[r.GetString(1) + "|" + r.GetString(2)] = Convert.ToInt32(r.GetValue(3), CultureInfo.InvariantCulture);
                }
            }
            return sonuc;
        }

        /// <summary>Bir XML için kaç eklenen / kaç çıkarılan ürün olduğu (sayı çekim beklemeden).</summary>
        public static void SecimSay(int yayinId, out int eklenen, out int cikarilan)
        {
            // Both stay zero when the XML has no rows.
            eklenen = cikarilan = 0;
            using (SQLiteConnection conn = SecimAc())
            using (SQLiteCommand cmd = new SQLiteCommand(
                "SELECT durum, COUNT(*) FROM xml_secimleri WHERE yayin_id = @y GROUP BY durum", conn))
            {
                cmd.Parameters.AddWithValue("@y", yayinId);
                using (SQLiteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        int n = Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture);
                        // Any state other than 1 is counted as removed; rows {1: 12, 0: 3} give
                        // eklenen 12 and cikarilan 3.
                        if (Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture) == 1) eklenen = n; else cikarilan = n;
                    }
            }
        }

        /// <summary>
        /// One row of the selection list; Stok and Fiyat stay as text, as read from the product
        /// table.
        /// </summary>
        public sealed class SecimKaydi
        {
            public string Anahtar, Tedarikci, UrunKodu;
            public string UrunAdi = ""; public string Stok = ""; public string Fiyat = "";
            public bool Eklendi;
            public string Zaman = "";
        }

        /// <summary>
        /// Bir XML'e eklenmiş / çıkarılmış ürünlerin listesi; ürünün adı ve stok/fiyatı mevcut
        /// tedarikçi aktarımından okunur (ürün tedarikçide yoksa bu belirtilir).
        /// </summary>
        public static List<SecimKaydi> SecimListesi(int yayinId)
        {
            // Two passes: first the selections, added ones first and newest first within each
            // group, then each is enriched from the product database.
            List<SecimKaydi> sonuc = new List<SecimKaydi>();
            using (SQLiteConnection conn = SecimAc())
            using (SQLiteCommand cmd = new SQLiteCommand(
                "SELECT kaynak_adi, urun_kodu, durum, zaman FROM xml_secimleri WHERE yayin_id = @y "
                + "ORDER BY durum DESC, zaman DESC", conn))
            {
                cmd.Parameters.AddWithValue("@y", yayinId);
                using (SQLiteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        string k = r.GetString(0), u = r.GetString(1);
                        sonuc.Add(new SecimKaydi { Anahtar = k + "|" + u, Tedarikci = k, UrunKodu = u,
                            Eklendi = Convert.ToInt32(r.GetValue(2), CultureInfo.InvariantCulture) == 1,
                            Zaman = r.IsDBNull(3) ? "" : r.GetString(3) });
                    }
            }
            // With no selections the product database is not opened at all.
            if (sonuc.Count == 0) return sonuc;
            // One command is reused for every selection, with only the parameter values swapped.
            using (SQLiteConnection conn = DbYardim.SqliteAc("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            using (SQLiteCommand cmd = new SQLiteCommand(
                "SELECT urun_adi, stok, fiyat FROM urun_tablosu WHERE kaynak_adi = @k AND urun_kodu = @u LIMIT 1", conn))
            {
                SQLiteParameter pk = cmd.Parameters.Add("@k", DbType.String);
                SQLiteParameter pu = cmd.Parameters.Add("@u", DbType.String);
                foreach (SecimKaydi s in sonuc)
                {
                    pk.Value = s.Tedarikci; pu.Value = s.UrunKodu;
                    using (SQLiteDataReader r = cmd.ExecuteReader())
                    {
                        // The placeholder name marks a product that is no longer in its supplier's
                        // import; stock and price then stay empty.
                        if (!r.Read()) { s.UrunAdi = "(ürün artık tedarikçide yok)"; continue; }
                        s.UrunAdi = Metin(r, "urun_adi");
                        s.Stok = Metin(r, "stok");
                        s.Fiyat = Metin(r, "fiyat");
                    }
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Returns the number of rows actually deleted, so keys that were never stored add nothing.
        /// </summary>
        public static int SecimSil(int yayinId, IEnumerable<string> anahtarlar)
        {
            int n = 0;
            using (SQLiteConnection conn = SecimAc())
            using (SQLiteTransaction tx = conn.BeginTransaction())
            using (SQLiteCommand cmd = new SQLiteCommand(
                "DELETE FROM xml_secimleri WHERE yayin_id = @y AND kaynak_adi = @k AND urun_kodu = @u", conn, tx))
            {
                cmd.Parameters.AddWithValue("@y", yayinId);
                SQLiteParameter pk = cmd.Parameters.Add("@k", DbType.String);
                SQLiteParameter pu = cmd.Parameters.Add("@u", DbType.String);
                foreach (string a in anahtarlar)
                {
                    string k, u;
                    if (!AnahtarAyir(a, out k, out u)) continue;
                    pk.Value = k;
                    pu.Value = u;
                    // Given the primary key, each statement deletes zero rows or one.
                    n += cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            if (SecimDegisti != null) SecimDegisti();
            return n;
        }

        /// <summary>
        /// With eklenenler true every added selection of the XML is removed, with false every
        /// removed one; the other group stays.
        /// </summary>
        public static void SecimTemizle(int yayinId, bool eklenenler)
        {
            using (SQLiteConnection conn = SecimAc())
            using (SQLiteCommand cmd = new SQLiteCommand(
                "DELETE FROM xml_secimleri WHERE yayin_id = @y AND durum = @d", conn))
            {
                cmd.Parameters.AddWithValue("@y", yayinId);
                cmd.Parameters.AddWithValue("@d", eklenenler ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
            if (SecimDegisti != null) SecimDegisti();
        }

        /// <summary>XML silinince yerel seçimleri de gider (şişmesin).</summary>
        static void YayinSeciminiSil(int yayinId)
        {
            // No event here; XmlSilAsync raises it after calling this.
            using (SQLiteConnection conn = SecimAc())
            using (SQLiteCommand cmd = new SQLiteCommand(
                "DELETE FROM xml_secimleri WHERE yayin_id = @y", conn))
            {
                cmd.Parameters.AddWithValue("@y", yayinId);
                cmd.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// A missing, unreadable or unparsable file gives an empty settings object. The next
        /// DosyaGuncelle then writes that object's contents over the file, unless the file could
        /// not be read, in which case DosyaGuncelle throws and writes nothing.
        /// </summary>
        public static AyarDosyasi DosyaOku()
        {
            // The lock makes the flag reset and the read one unit, so DosyaGuncelle sees the
            // outcome of its own read.
            lock (_dosyaKilidi)
            {
                _okumaHatasi = false;
                try
                {
                    // A missing file falls through to an empty object without setting the flag, so
                    // the first update can create the file.
                    if (File.Exists(AyarYolu))
                    {
                        // A JSON null literal deserializes to null and also falls through to an
                        // empty object; null collections in a parsed file are replaced below.
                        AyarDosyasi d = JsonConvert.DeserializeObject<AyarDosyasi>(File.ReadAllText(AyarYolu, Encoding.UTF8));
                        if (d != null)
                        {
                            if (d.Yayinlar == null) d.Yayinlar = new Dictionary<int, Ayar>();
                            if (d.Liste == null) d.Liste = new List<YayinOzeti>();
                            return d;
                        }
                    }
                }
                catch (IOException) { _okumaHatasi = true; }
                catch (UnauthorizedAccessException) { _okumaHatasi = true; }
                catch { }
                // Parse errors caught by the bare catch reach here without setting the flag, so
                // the next DosyaGuncelle writes over the unparsable file.
                return new AyarDosyasi();
            }
        }

        static void DosyaYaz(AyarDosyasi d)
        {
            lock (_dosyaKilidi)
            {
                // Content goes to a .tmp file first, so a failed serialization or write leaves the
                // existing settings file untouched.
                string gecici = AyarYolu + ".tmp";
                File.WriteAllText(gecici, JsonConvert.SerializeObject(d, Formatting.Indented), Encoding.UTF8);
                // The two-argument File.Move throws when the target exists, so the old file is
                // deleted before the rename.
                if (File.Exists(AyarYolu)) File.Delete(AyarYolu);
                File.Move(gecici, AyarYolu);
            }
        }

        /// <summary>Okuyup değiştirip geri yazar; arka plan ile düğme aynı dosyaya yarışmasın diye tek kapı.</summary>
        static void DosyaGuncelle(Action<AyarDosyasi> islem)
        {
            lock (_dosyaKilidi)
            {
                // Re-reading inside the lock means a change written by another thread since the
                // caller's own read is not lost.
                AyarDosyasi d = DosyaOku();
                if (_okumaHatasi) throw new IOException("XML yayın ayar dosyası okunamadı.");
                // islem changes d in place; if it throws, the exception propagates and nothing is
                // written.
                islem(d);
                DosyaYaz(d);
            }
        }

        public static Ayar AyarOku(int yayinId)
        {
            Ayar a;
            // A missing or null entry gives a fresh default Ayar that is not saved; changes
            // persist only through AyarYaz.
            if (!DosyaOku().Yayinlar.TryGetValue(yayinId, out a) || a == null) return new Ayar();
            return a;
        }

        public static void AyarYaz(int yayinId, Ayar a)
        {
            // Replaces the whole entry with a, including its Son* fields.
            DosyaGuncelle(delegate(AyarDosyasi d) { d.Yayinlar[yayinId] = a; });
        }

        public static List<YayinOzeti> KayitliListe()
        {
            // Served from the local cache, so it stays empty until some server call has saved a
            // list.
            return DosyaOku().Liste;
        }

        /// <summary>
        /// Sunucudan gelen yayın listesini kaydeder; sunucuda artık olmayan XML'lerin yerel
        /// ayarlarını siler.
        /// </summary>
        static void ListeyiKaydet(Durum durum)
        {
            DosyaGuncelle(delegate(AyarDosyasi d)
            {
                // The list is rebuilt from scratch in server order.
                d.Liste = durum.Yayinlar.Select(delegate(Yayin y) { return new YayinOzeti { Id = y.Id, Ad = y.Ad }; }).ToList();
                // ToList takes a snapshot of the ids first, because removing from a Dictionary
                // while enumerating its Keys throws.
                foreach (int id in d.Yayinlar.Keys.Where(delegate(int k) { return durum.Bul(k) == null; }).ToList())
                    d.Yayinlar.Remove(id);
            });
        }

        #endregion

        #region Ağ

        /// <summary>
        /// One permit, taken by XmlSilAsync, YayinlaAsync and by ArkaPlanAsync once per XML;
        /// ArkaPlanAsync also reads CurrentCount to skip a round while the permit is held.
        /// </summary>
        private static readonly SemaphoreSlim _kilit = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Used only to format numbers and times in messages; 12345 with "N0" gives "12.345".
        /// </summary>
        private static readonly CultureInfo Tr = new CultureInfo("tr-TR");

        private static Task<JObject> IstekAsync(JObject govde, CancellationToken ct)
        {
            return IstekAsync(govde.ToString(Formatting.None), ct);
        }

        /// <summary>
        /// İsteği oturum token'ı ile gönderir; okunamayan ya da başarısız cevapta hata atar.
        /// </summary>
        private static async Task<JObject> IstekAsync(string govde, CancellationToken ct)
        {
            // ConfigureAwait(false) lets the rest of each call run on a thread-pool thread instead
            // of the caller's context.
            string cevap = await OturumServisi.TokenluPostAsync(ApiUrl, govde, ct).ConfigureAwait(false);
            JObject j;
            // A null reply becomes an empty string, which fails to parse and gives the same error
            // as any unreadable text.
            try { j = JObject.Parse(cevap ?? ""); }
            catch { throw new XmlYayinHatasi("XML yayın sunucusundan okunamayan bir cevap geldi."); }
            // success must be the JSON boolean true; the string "true", the number 1 or a missing
            // field all count as failure, and the server's message is used when one is given.
            if (j["success"] == null || j["success"].Type != JTokenType.Boolean || !j["success"].Value<bool>())
                throw new XmlYayinHatasi(j["message"] != null ? j["message"].ToString() : "İşlem yapılamadı.");
            return j;
        }

        #endregion

        #region Sunucu yanıtı

        /// <summary>
        /// One XML as reported by the server; filled only by DurumCoz.
        /// </summary>
        public sealed class Yayin
        {
            /// <summary>
            /// DosyadanYukleAsync compares Limit with the local limit, and ArkaPlanAsync uses it,
            /// floored at zero, as the scan limit.
            /// </summary>
            public int Id, UrunSayisi, Kesilen, Limit, UcretsizPay;
            public DateTime? Bitis;
            public bool Ucretsiz, Gecerli;
            public DateTime? SonYukleme;
            public string Ad = "", Link = "";
            /// <summary>
            /// DurumCoz keeps this at 1 or more.
            /// </summary>
            public int ParcaSayisi = 1;
            public List<string> ParcaLinkleri = new List<string>();
            public List<Paket> Paketler = new List<Paket>();
            public bool OrijinalResim;
            public bool Yayinda;
            /// <summary>
            /// Set when the reply has an "uretim" object; when not null, ArkaPlanAsync finishes
            /// that production before scanning.
            /// </summary>
            public int? UretimYuzde;
        }

        public sealed class Paket
        {
            public int Id, Boyut;
            public DateTime? Bitis;
        }

        /// <summary>
        /// A package size offered by the server and its price.
        /// </summary>
        public sealed class PaketFiyati { public int Boyut; public decimal Fiyat; }

        /// <summary>
        /// Account and XML state decoded from any reply that carries it; the defaults here match
        /// the ones DurumCoz uses for missing fields.
        /// </summary>
        public sealed class Durum
        {
            public decimal Bakiye;
            public int UcretsizKullanilan;
            public decimal? XmlUcreti;
            public bool UcretsizXmlHakki;
            public bool Yonetici;
            public int YeniId;
            /// <summary>
            /// Linear search that returns null when absent; ListeyiKaydet uses that to drop
            /// settings and ArkaPlanAsync to skip an XML.
            /// </summary>
            public Yayin Bul(int id) { return Yayinlar.FirstOrDefault(delegate(Yayin y) { return y.Id == id; }); }
            public bool AktifMagaza = true;
            public int UcretsizHavuz = 5000;
            public List<PaketFiyati> Paketler = new List<PaketFiyati>();
            public int BayatSaat = 24;
            public int AzamiParca = 100;
            public List<Yayin> Yayinlar = new List<Yayin>();
        }

        /// <summary>
        /// Carries either the server's message or a local reason for stopping a publish.
        /// </summary>
        public sealed class XmlYayinHatasi : Exception { public XmlYayinHatasi(string mesaj) : base(mesaj) { } }

        private static DateTime? Tarih(JToken t)
        {
            // Only string tokens are parsed, and only in exactly this format; a number, another
            // layout or a blank string gives null.
            string s = t != null && t.Type == JTokenType.String ? t.ToString() : null;
            DateTime d;
            return string.IsNullOrWhiteSpace(s) || !DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? (DateTime?)null : d;
        }

        private static decimal Ondalik(JToken t)
        {
            decimal d;
            // For a JValue the underlying value is turned into invariant text, so the number 12.5
            // and the string "12.5" both give 12.5; anything unparsable gives 0.
            string s = t is JValue ? Convert.ToString(((JValue)t).Value, CultureInfo.InvariantCulture) : (t != null ? t.ToString() : "");
            return decimal.TryParse(s ?? "", NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }

        private static int Tam(JToken t, int varsayilan = 0)
        {
            int i;
            // "42" gives 42, while "abc", a missing token or JSON null gives varsayilan.
            return t == null || t.Type == JTokenType.Null ? varsayilan
                : int.TryParse(t.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : varsayilan;
        }

        private static bool Mantiksal(JToken t)
        {
            // Only the JSON boolean true counts; a missing token, null or the string "true" gives
            // false.
            return t != null && t.Type == JTokenType.Boolean && t.Value<bool>();
        }

        private static Durum DurumCoz(JObject j)
        {
            // AktifMagaza defaults the other way from Mantiksal: a missing or non-boolean value
            // gives true, and only an explicit false turns it off.
            Durum d = new Durum
            {
                AktifMagaza = j["aktif_magaza"] == null || j["aktif_magaza"].Type != JTokenType.Boolean || j["aktif_magaza"].Value<bool>(),
                Bakiye = Ondalik(j["bakiye"]),
                UcretsizHavuz = Tam(j["ucretsiz_havuz"], 5000),
                UcretsizKullanilan = Tam(j["ucretsiz_kullanilan"]),
                XmlUcreti = (j["xml_ucreti"] != null && j["xml_ucreti"].Type != JTokenType.Null) ? (decimal?)Ondalik(j["xml_ucreti"]) : null,
                UcretsizXmlHakki = Mantiksal(j["ucretsiz_xml_hakki"]),
                BayatSaat = Tam(j["bayat_saat"], 24),
                AzamiParca = Tam(j["azami_parca"], 100),
                Yonetici = Mantiksal(j["yonetici"]),
                YeniId = Tam(j["yeni_id"])
            };
            // A missing or non-array "paketler" is iterated as an empty array, as are the other
            // arrays below.
            foreach (JToken p in (j["paketler"] as JArray) ?? new JArray())
                d.Paketler.Add(new PaketFiyati { Boyut = Tam(p["boyut"]), Fiyat = Ondalik(p["fiyat"]) });
            foreach (JToken y in (j["yayinlar"] as JArray) ?? new JArray())
            {
                // A missing "ad" or "link" becomes an empty string, and a parca_sayisi below 1
                // becomes 1.
                Yayin x = new Yayin
                {
                    Id = Tam(y["id"]), Ad = y["ad"] != null ? y["ad"].ToString() : "",
                    Link = y["link"] != null ? y["link"].ToString() : "",
                    ParcaSayisi = Math.Max(1, Tam(y["parca_sayisi"], 1)),
                    UrunSayisi = Tam(y["urun_sayisi"]), Kesilen = Tam(y["kesilen"]),
                    Limit = Tam(y["limit"]), UcretsizPay = Tam(y["ucretsiz_pay"]),
                    Bitis = Tarih(y["bitis"]), Ucretsiz = Mantiksal(y["ucretsiz"]),
                    Gecerli = Mantiksal(y["gecerli"]), SonYukleme = Tarih(y["son_yukleme"]),
                    OrijinalResim = Mantiksal(y["orijinal_resim"]),
                    Yayinda = Mantiksal(y["yayinda"]),
                    UretimYuzde = y["uretim"] is JObject ? (int?)Tam(((JObject)y["uretim"])["yuzde"]) : null
                };
                foreach (JToken l in (y["parca_linkleri"] as JArray) ?? new JArray())
                    x.ParcaLinkleri.Add(l.ToString());
                foreach (JToken p in (y["paketler"] as JArray) ?? new JArray())
                    x.Paketler.Add(new Paket { Id = Tam(p["id"]), Boyut = Tam(p["boyut"]), Bitis = Tarih(p["bitis"]) });
                // Entries whose id is missing, unparsable or not positive are dropped.
                if (x.Id > 0) d.Yayinlar.Add(x);
            }
            return d;
        }

        #endregion

        #region İstemci API'si

        /// <summary>İsteği gönderir, cevaptaki durumu çözer ve yayın listesini kaydeder.</summary>
        private static async Task<Durum> DurumluIstekAsync(JObject govde, CancellationToken ct)
        {
            // Every reply that carries state also refreshes the XML list cached in the settings
            // file.
            Durum d = DurumCoz(await IstekAsync(govde, ct).ConfigureAwait(false));
            ListeyiKaydet(d);
            return d;
        }

        /// <summary>Her istek için rastgele bir kimlik.</summary>
        private static string IstekKimligi()
        {
            // A new GUID per call in 32 hex digits without dashes; it is also what keeps temp file
            // names unique.
            return Guid.NewGuid().ToString("N");
        }

        public static Task<Durum> DurumAsync(CancellationToken ct)
        {
            return DurumluIstekAsync(new JObject { ["action"] = "durum" }, ct);
        }

        public static Task<Durum> XmlOlusturAsync(string ad, CancellationToken ct)
        {
            // Creation carries a fresh request id, as package purchase does.
            return DurumluIstekAsync(new JObject { ["action"] = "xml_olustur", ["ad"] = ad, ["istek_id"] = IstekKimligi() }, ct);
        }

        public static async Task<Durum> XmlSilAsync(int yayinId, CancellationToken ct)
        {
            // Deletion waits for any publishing that holds the permit to finish.
            await _kilit.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                Durum d = await DurumluIstekAsync(new JObject { ["action"] = "xml_sil", ["yayin_id"] = yayinId }, ct).ConfigureAwait(false);
                // Local selections are removed only after the server call succeeded; if it throws
                // they stay.
                YayinSeciminiSil(yayinId);
                if (SecimDegisti != null) SecimDegisti();
                return d;
            }
            finally { _kilit.Release(); }
        }

        /// <summary>
        /// Only the values given are added to the request body; a null name or missing count is
        /// left out.
        /// </summary>
        public static Task<Durum> AyarKaydetAsync(int yayinId, string ad, int? parcaSayisi, int? ucretsizPay, CancellationToken ct)
        {
            JObject g = new JObject { ["action"] = "ayar", ["yayin_id"] = yayinId };
            if (ad != null) g["ad"] = ad;
            if (parcaSayisi.HasValue) g["parca_sayisi"] = parcaSayisi.Value;
            if (ucretsizPay.HasValue) g["ucretsiz_pay"] = ucretsizPay.Value;
            return DurumluIstekAsync(g, ct);
        }

        public static Task<Durum> PaketAlAsync(int yayinId, int boyut, CancellationToken ct)
        {
            return DurumluIstekAsync(new JObject { ["action"] = "paket_al", ["yayin_id"] = yayinId, ["boyut"] = boyut, ["istek_id"] = IstekKimligi() }, ct);
        }

        public static Task<Durum> SureyiYenileAsync(int yayinId, CancellationToken ct)
        {
            return DurumluIstekAsync(new JObject { ["action"] = "yenile", ["yayin_id"] = yayinId }, ct);
        }

        public static Task<Durum> LinkiYenileAsync(int yayinId, CancellationToken ct)
        {
            return DurumluIstekAsync(new JObject { ["action"] = "anahtar_yenile", ["yayin_id"] = yayinId }, ct);
        }

        /// <summary>
        /// This skips DurumluIstekAsync, so the cached XML list is not refreshed; the result is a
        /// text summary.
        /// </summary>
        public static async Task<string> YoneticiLimitAsync(string email, int ucretsizLimit, CancellationToken ct)
        {
            JObject j = await IstekAsync(new JObject
            {
                ["action"] = "yonetici_limit", ["email"] = email, ["ucretsiz_limit"] = ucretsizLimit
            }, ct).ConfigureAwait(false);
            // Missing fields show as 0.
            return email + ": ücretsiz ürün hakkı " + Tam(j["ucretsiz_limit"]).ToString("N0", Tr)
                + " (dağıtılan " + Tam(j["kullanilan"]).ToString("N0", Tr) + ")";
        }

        public static async Task<Durum> UretimiTamamlaAsync(int yayinId, IProgress<string> ilerleme, CancellationToken ct)
        {
            // Each attempt is one "uret_adim" request; the loop ends when the reply has no
            // "uretim" object or it reports finished.
            const int MaxDeneme = 100000;
            int deneme = 0;
            while (deneme < MaxDeneme)
            {
                ct.ThrowIfCancellationRequested();
                // Steps follow one another without delay unless the server reports busy.
                JObject j = await IstekAsync(new JObject { ["action"] = "uret_adim", ["yayin_id"] = yayinId }, ct).ConfigureAwait(false);
                JObject u = j["uretim"] as JObject;
                if (u == null || Mantiksal(u["bitti"]))
                {
                    // The final reply is used as state when it carries an XML list; otherwise a
                    // separate "durum" call fetches it.
                    if (j["yayinlar"] != null) { Durum dd = DurumCoz(j); ListeyiKaydet(dd); return dd; }
                    return await DurumAsync(ct).ConfigureAwait(false);
                }
                // A busy server gets a 3-second pause before the next step, and cancellation ends
                // the pause early.
                if (Mantiksal(u["mesgul"])) await Task.Delay(3000, ct).ConfigureAwait(false);
                if (ilerleme != null) ilerleme.Report("XML hazırlanıyor… %" + Tam(u["yuzde"]));
                deneme++;
            }
            // Reached only after MaxDeneme steps without a finished report.
            throw new XmlYayinHatasi("XML hazırlanması bitmedi; biraz sonra yeniden deneyin.");
        }

        /// <summary>
        /// Supplier names from the product database, trimmed, with blanks dropped and names
        /// differing only in case kept once, first one wins, in case-insensitive order.
        /// </summary>
        public static List<string> Tedarikciler()
        {
            List<string> liste = new List<string>();
            using (SQLiteConnection conn = DbYardim.SqliteAc("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            using (SQLiteCommand cmd = new SQLiteCommand(
                "SELECT kaynak_adi FROM urun_kaynaklari WHERE IFNULL(kaynak_adi, '') <> '' ORDER BY kaynak_adi COLLATE NOCASE", conn))
            using (SQLiteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string a = r.IsDBNull(0) ? "" : r.GetString(0).Trim();
                    // Contains with an ignore-case comparer makes this a linear check per row.
                    if (a.Length > 0 && !liste.Contains(a, StringComparer.OrdinalIgnoreCase)) liste.Add(a);
                }
            }
            return liste;
        }

        #endregion

        #region Yerel ürün okuma ve filtreleme

        /// <summary>
        /// The column must exist in the result; NULL gives "", any other value invariant text,
        /// trimmed, e.g. 12.5 gives "12.5".
        /// </summary>
        static string Metin(SQLiteDataReader r, string ad)
        {
            int i = r.GetOrdinal(ad);
            return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture).Trim();
        }

        static decimal Sayi(SQLiteDataReader r, string ad)
        {
            decimal d;
            // A comma becomes a dot so "12,5" parses as 12.5; empty or unparsable text gives 0.
            return decimal.TryParse(Metin(r, ad).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }

        static decimal Karli(decimal fiyat, Ayar a)
        {
            // Example: price 100, SabitKar 10, KarOrani 20 gives (100 + 10) × 1.2 = 132.00;
            // rounding to two places goes away from zero, so 10.005 becomes 10.01.
            return Math.Round((fiyat + a.SabitKar) * (1m + a.KarOrani / 100m), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// resim_1..resim_10 sütunlarındaki http/https adreslerini tekrarsız toplar.
        /// </summary>
        static JArray Resimler(SQLiteDataReader r, string onEk)
        {
            // Links keep the column order, and the first occurrence of each wins.
            JArray parcali = new JArray();
            for (int i = 1; i <= 10; i++)
            {
                string s = Metin(r, onEk + i);
                if ((s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    && !parcali.Any(delegate(JToken x) { return string.Equals(x.ToString(), s, StringComparison.OrdinalIgnoreCase); }))
                    parcali.Add(s);
            }
            return parcali;
        }

        private sealed class VaryantSatiri
        {
            public string Barkod;
            public int Stok;
            public decimal Fiyat;
            public string Baslik1, Deger1, Baslik2, Deger2;
        }

        /// <summary>
        /// Reads every variant of one supplier once, before its products are scanned, so each
        /// product's lookup is a dictionary hit instead of a query.
        /// </summary>
        static Dictionary<string, List<VaryantSatiri>> VaryantlariOku(SQLiteConnection conn, string tedarikci, Ayar a, CancellationToken ct)
        {
            // Keys ignore case, so variant codes match product codes regardless of letter case.
            Dictionary<string, List<VaryantSatiri>> d = new Dictionary<string, List<VaryantSatiri>>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteCommand cmd = new SQLiteCommand(
                "SELECT urun_kodu, varyant_basligi_1, varyant_degeri_1, varyant_basligi_2, varyant_degeri_2, "
                + "varyant_fiyat, varyant_stok, varyant_barkod FROM urun_varyantlari WHERE kaynak_adi = @k "
                + "ORDER BY urun_varyant_id", conn))
            {
                cmd.Parameters.AddWithValue("@k", tedarikci);
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Cancellation is checked per row, because a large supplier can have many
                        // variants.
                        ct.ThrowIfCancellationRequested();
                        string kod = Metin(r, "urun_kodu");
                        // Rows without a product code cannot be matched and are skipped.
                        if (kod.Length == 0) continue;
                        decimal fiyat = Sayi(r, "varyant_fiyat");
                        // Stock is floored and clamped at zero ("3.7" gives 3, "-2" gives 0); a
                        // zero or unparsable price stays 0 and gets no markup.
                        VaryantSatiri v = new VaryantSatiri
                        {
                            Barkod = Metin(r, "varyant_barkod"),
                            Stok = (int)Math.Max(0, Math.Floor(Sayi(r, "varyant_stok"))),
                            Fiyat = fiyat > 0 ? Karli(fiyat, a) : 0,
                            Baslik1 = Metin(r, "varyant_basligi_1"), Deger1 = Metin(r, "varyant_degeri_1"),
                            Baslik2 = Metin(r, "varyant_basligi_2"), Deger2 = Metin(r, "varyant_degeri_2")
                        };
                        List<VaryantSatiri> liste;
                        // Variants keep the urun_varyant_id order of the query within each
                        // product.
                        if (!d.TryGetValue(kod, out liste)) d[kod] = liste = new List<VaryantSatiri>();
                        liste.Add(v);
                    }
                }
            }
            return d;
        }

        /// <summary>
        /// Turns the variant rows of one product into JSON, with title/value pairs collected into
        /// an "ozellikler" object.
        /// </summary>
        static JArray VaryantDizisi(List<VaryantSatiri> liste)
        {
            JArray a = new JArray();
            foreach (VaryantSatiri v in liste)
            {
                JObject oz = new JObject();
                if (v.Baslik1.Length > 0 && v.Deger1.Length > 0) oz[v.Baslik1] = v.Deger1;
                // A second title equal to the first, ignoring case, is skipped, so Renk=Kırmızı
                // and renk=Mavi keep only Renk=Kırmızı.
                if (v.Baslik2.Length > 0 && v.Deger2.Length > 0 && !string.Equals(v.Baslik1, v.Baslik2, StringComparison.OrdinalIgnoreCase)) oz[v.Baslik2] = v.Deger2;
                a.Add(new JObject { ["barkod"] = v.Barkod, ["stok"] = v.Stok, ["fiyat"] = v.Fiyat, ["ozellikler"] = oz });
            }
            return a;
        }

        /// <summary>
        /// Decides whether a product enters the XML: manual removal always excludes it, a manual
        /// add includes it regardless of supplier or stock, and otherwise only products of
        /// automatic suppliers pass, with stock required when YalnizStoklu is on.
        /// </summary>
        static bool UrunUygun(Dictionary<string, int> secim, string tedarikci, bool otomatikTedarikci, Ayar a,
            string kod, string ad, decimal fiyat, decimal stok)
        {
            // The basic data check applies even to manually added products: a missing code or
            // name, or a price of zero or less, excludes them.
            if (kod.Length == 0 || ad.Length == 0 || fiyat <= 0) return false;
            int durum; bool secili = secim.TryGetValue(tedarikci + "|" + kod, out durum);
            if (secili && durum == 0) return false;         // açıkça çıkarıldı
            bool isaretli = secili && durum == 1;
            if (!isaretli && !otomatikTedarikci) return false;   // otomatiğe dahil değil ve elle de eklenmemiş
            if (!isaretli && a.YalnizStoklu && stok <= 0) return false;     // elle eklendiyse bilinçli eklenmiştir
            return true;
        }

        /// <summary>Metni özet hesabına ekler.</summary>
        static void OzetEkle(HashAlgorithm sha, string metin)
        {
            // TransformBlock feeds bytes without finishing the hash; UrunleriTara finishes it once
            // at the end.
            byte[] b = Encoding.UTF8.GetBytes(metin);
            sha.TransformBlock(b, 0, b.Length, null, 0);
        }

        /// <summary>Ürün kodlarını büyük/küçük harf ayırmadan 64 bitlik özetleriyle tekrarsız tutar.</summary>
        private sealed class KodKumesi
        {
            /// <summary>
            /// 1024 buckets chosen by the top bits of the hash spread the codes over many smaller
            /// sets.
            /// </summary>
            private readonly HashSet<ulong>[] _parcalar = new HashSet<ulong>[1024];

            public bool Ekle(string kod)
            {
                // The code is upper-cased invariantly before hashing, so "abc" and "ABC" give the
                // same value; each character is XORed in, then the value multiplied.
                ulong ozet = 14695981039346656037UL;
                foreach (char c in kod.ToUpperInvariant())
                {
                    ozet ^= c;
                    ozet *= 1099511628211UL;
                }
                // Shifting a 64-bit value right by 54 leaves its top 10 bits, a bucket index from
                // 0 to 1023.
                int parca = (int)(ozet >> 54);
                HashSet<ulong> kume = _parcalar[parca];
                if (kume == null) _parcalar[parca] = kume = new HashSet<ulong>();
                // True only the first time a hash is seen.
                return kume.Add(ozet);
            }
        }

        #endregion

        #region Tarama

        /// <summary>Bir taramanın sonucu.</summary>
        public sealed class TaramaSonucu
        {
            public int Toplam;                     // ürün limitine yazılacak sayı (gerçek değer)
            public int Alinan;                     // gerçekten dosyaya yazılan
            public bool TamSayildi;                // tüm kaynaklar gerçekten dolaşıldı mı
            /// <summary>
            /// Derived from the two counts and never negative.
            /// </summary>
            public int Kesilen { get { return Math.Max(0, Toplam - Alinan); } }
            public string Ozet = "";
        }

        /// <summary>
        /// Ürünler belleğe toplanmaz: her ürün bir JSON satırı olarak <paramref name="hedef"/>e
        /// verilir. En çok <paramref name="alinacak"/> ürün alınır; <paramref name="tumunuSay"/>
        /// açıksa kalan uygun ürünler de sayılır, böylece toplam ve kesilen gerçek değerini bulur.
        /// </summary>
        public static TaramaSonucu UrunleriTara(int yayinId, Ayar a, int alinacak, bool tumunuSay,
            CancellationToken ct, Action<string> hedef)
        {
            // TamSayildi starts true and goes false only when the scan stops early without
            // counting the rest.
            TaramaSonucu s = new TaramaSonucu { TamSayildi = true };
            // A negative limit acts as zero: nothing is emitted, and with tumunuSay the products
            // are only counted.
            alinacak = Math.Max(0, alinacak);

            KodKumesi kume = new KodKumesi();
            // Selections are loaded once for the whole scan.
            Dictionary<string, int> secim = SecimOku(yayinId);
            HashSet<string> otomatik = new HashSet<string>(a.Tedarikciler ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            // Automatic suppliers come first, then each supplier of a manually added product that
            // is not yet listed; removed selections add no supplier.
            List<string> kaynaklar = new List<string>(otomatik);
            foreach (KeyValuePair<string, int> k in secim)
            {
                string tn, un;
                if (k.Value != 1 || !AnahtarAyir(k.Key, out tn, out un)) continue;
                if (!kaynaklar.Contains(tn, StringComparer.OrdinalIgnoreCase)) kaynaklar.Add(tn);
            }

            // The digest covers a header with image mode and limit, then every emitted line with a
            // newline; products that are only counted do not enter it.
            using (SHA1 sha = SHA1.Create())
            {
                // Resim ayarı ya da limit değişince özet de değişir.
                OzetEkle(sha, (a.OrijinalResim ? "o|" : "k|") + alinacak.ToString(CultureInfo.InvariantCulture) + "|");

                // One product-database connection serves all queries of this scan.
                using (SQLiteConnection conn = DbYardim.SqliteAc("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    foreach (string tedarikci in kaynaklar)
                    {
                        ct.ThrowIfCancellationRequested();
                        // With counting off, the scan stops as soon as the limit is full and the
                        // remaining suppliers are not visited.
                        if (!tumunuSay && s.Alinan >= alinacak) { s.TamSayildi = false; break; }

                        // Exact match, since the set's comparer ignores case.
                        bool otomatikKaynak = otomatik.Contains(tedarikci);
                        // Staying 0 makes the count query below cover the whole supplier, which
                        // happens when the limit was already full before it.
                        long pozisyon = 0;

                        // Full rows and variants are read only while the limit still has room.
                        if (s.Alinan < alinacak)
                        {
                            // Stays true when the reader ran out of rows, meaning the supplier was
                            // fully covered.
                            bool neredeyse_bitti = true;
                            Dictionary<string, List<VaryantSatiri>> varyantlar = VaryantlariOku(conn, tedarikci, a, ct);
                            using (SQLiteCommand cmd = new SQLiteCommand(
                                "SELECT * FROM urun_tablosu WHERE kaynak_adi = @k ORDER BY urun_id", conn))
                            {
                                cmd.Parameters.AddWithValue("@k", tedarikci);
                                using (SQLiteDataReader r = cmd.ExecuteReader())
                                    while (r.Read())
                                    {
                                        ct.ThrowIfCancellationRequested();
                                        string kod = Metin(r, "urun_kodu"), ad = Metin(r, "urun_adi");
                                        decimal fiyat = Sayi(r, "fiyat"), stok = Sayi(r, "stok");
                                        if (!UrunUygun(secim, tedarikci, otomatikKaynak, a, kod, ad, fiyat, stok)) continue;
                                        if (!kume.Ekle(kod)) continue;   // aynı ürün iki kaynakta → bir kez say
                                        // Toplam counts each eligible unique product, including
                                        // the one that finds the limit full.
                                        s.Toplam++;

                                        // Example with limit 2 and eligible ids 5, 7, 9: 5 and 7
                                        // are emitted, and 9 raises Toplam to 3, stops emitting
                                        // and leaves Kesilen at 1.
                                        if (s.Alinan >= alinacak)
                                        {
                                            // Counting resumes after this id, so the product
                                            // already counted above is not counted twice.
                                            pozisyon = Convert.ToInt64(r["urun_id"], CultureInfo.InvariantCulture);
                                            neredeyse_bitti = false;
                                            break;
                                        }

                                        // A market price above the price is used with markup, e.g.
                                        // 150 against 100 gives Karli(150); otherwise the
                                        // marked-up price is repeated.
                                        decimal piyasa = Sayi(r, "piyasa_fiyati");
                                        JObject urun = new JObject
                                        {
                                            ["kod"] = kod,
                                            ["barkod"] = Metin(r, "barkod"),
                                            ["ad"] = ad,
                                            ["marka"] = Metin(r, "marka"),
                                            ["kategori"] = Metin(r, "kategori_yolu"),
                                            ["fiyat"] = Karli(fiyat, a),
                                            ["piyasa_fiyati"] = piyasa > fiyat ? Karli(piyasa, a) : Karli(fiyat, a),
                                            ["kdv"] = Metin(r, "kdv_orani"),
                                            ["stok"] = (int)Math.Max(0, Math.Floor(stok)),
                                            ["desi"] = Metin(r, "desi"),
                                            ["renk"] = Metin(r, "renk"),
                                            ["beden"] = Metin(r, "beden"),
                                            ["en"] = Metin(r, "en"),
                                            ["boy"] = Metin(r, "boy"),
                                            ["yukseklik"] = Metin(r, "yukseklik"),
                                            ["garanti_suresi"] = Metin(r, "garanti_suresi"),
                                            ["garanti_tipi"] = Metin(r, "garanti_tipi"),
                                            ["aciklama"] = Metin(r, "aciklama"),
                                            ["resimler"] = Resimler(r, "resim_")
                                        };
                                        List<VaryantSatiri> vs;
                                        // The "varyantlar" key appears only when the supplier has
                                        // variant rows for this code.
                                        if (varyantlar.TryGetValue(kod, out vs)) urun["varyantlar"] = VaryantDizisi(vs);

                                        // Formatting.None gives one compact line, and the JSON
                                        // writer escapes newlines inside strings, so each product
                                        // stays a single line for ReadLine in DosyadanYukleAsync.
                                        string satir = urun.ToString(Formatting.None);
                                        OzetEkle(sha, satir + "\n");
                                        if (hedef != null) hedef(satir);
                                        // Alinan counts only products actually emitted.
                                        s.Alinan++;
                                    }
                            }
                            // The supplier was fully covered, so no count query is needed.
                            if (neredeyse_bitti) continue;
                            // Stopped mid-supplier without counting, so the totals are partial.
                            if (!tumunuSay) { s.TamSayildi = false; break; }
                        }

                        // The count query reads only the four columns UrunUygun needs.
                        const string SAY = "SELECT urun_kodu, urun_adi, fiyat, stok FROM urun_tablosu WHERE kaynak_adi = @k AND urun_id > @s";
                        using (SQLiteCommand cmd = new SQLiteCommand(SAY, conn))
                        {
                            cmd.Parameters.AddWithValue("@k", tedarikci);
                            cmd.Parameters.AddWithValue("@s", pozisyon);
                            using (SQLiteDataReader r = cmd.ExecuteReader())
                                while (r.Read())
                                {
                                    ct.ThrowIfCancellationRequested();
                                    string kod = Metin(r, "urun_kodu");
                                    if (!UrunUygun(secim, tedarikci, otomatikKaynak, a, kod, Metin(r, "urun_adi"), Sayi(r, "fiyat"), Sayi(r, "stok"))) continue;
                                    // Uses the same set as emitted products, so codes emitted from
                                    // another supplier are not counted again.
                                    if (kume.Ekle(kod)) s.Toplam++;
                                }
                        }
                    }
                }
                // An empty final block finishes the hash; the 20 SHA1 bytes become 40 upper-case
                // hex characters.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                s.Ozet = BitConverter.ToString(sha.Hash).Replace("-", "");
            }
            return s;
        }

        /// <summary>Tam sayılmış bir taramanın sonuçlarını XML'in ayarına yazar.</summary>
        private static void TaramaKaydet(int yayinId, TaramaSonucu t, int limit)
        {
            // Partial counts would understate the totals, so they are not stored.
            if (!t.TamSayildi) return;
            DosyaGuncelle(delegate(AyarDosyasi d)
            {
                Ayar a;
                // An XML without a settings entry gets nothing stored.
                if (!d.Yayinlar.TryGetValue(yayinId, out a) || a == null) return;
                a.SonToplam = t.Toplam;
                a.SonKesilen = t.Kesilen;
                a.SonLimit = limit;
                a.SonSayim = DateTime.Now;
            });
        }

        #endregion

        #region Yayınlama

        /// <summary>Ürünlerin aktığı diskteki geçici dosya; XML başına ve işlem başına tekil.</summary>
        private static string GeciciYol(int yayinId)
        {
            // Temp directory, XML id and a new GUID, so two runs never share a file.
            return Path.Combine(Path.GetTempPath(),
                "NormeRex_xml_" + yayinId.ToString(CultureInfo.InvariantCulture) + "_" + IstekKimligi() + ".jsonl.gz");
        }

        private static void GeciciSil(string yol)
        {
            try { if (File.Exists(yol)) File.Delete(yol); }
            catch { /* Silinemeyen geçici dosya sonradan eski dosyalarla birlikte temizlenir. */ }
        }

        /// <summary>
        /// Ürünleri sıkıştırılmış bir geçici dosyaya satır satır yazar.
        /// </summary>
        private static TaramaSonucu DosyayaTara(int yayinId, Ayar a, int limit, bool tumunuSay, string yol, CancellationToken ct)
        {
            // CreateNew fails if the file already exists. Disposal runs writer, gzip, file in that
            // order, so all data is flushed to disk before the method returns.
            using (FileStream dosya = new FileStream(yol, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (GZipStream gz = new GZipStream(dosya, CompressionLevel.Fastest))
            using (StreamWriter yazici = new StreamWriter(gz, new UTF8Encoding(false)))
            {
                // Each line is written as soon as it is produced, and nothing is collected in
                // memory.
                return UrunleriTara(yayinId, a, limit, tumunuSay, ct, delegate(string satir) { yazici.WriteLine(satir); });
            }
        }

        /// <summary>
        /// Geçici dosya dizininde altı saatten eski kalmış yayın dosyalarını siler.
        /// </summary>
        private static void EskiGeciciDosyalariSil()
        {
            try
            {
                // Matches only the name pattern GeciciYol creates; each deletion is guarded on its
                // own, so one locked file does not stop the rest.
                foreach (string yol in Directory.GetFiles(Path.GetTempPath(), "NormeRex_xml_*.jsonl.gz"))
                    try { if (File.GetLastWriteTime(yol) < DateTime.Now.AddHours(-6)) File.Delete(yol); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Yayınlar. Ürünler yerel veritabanından okunup sıkıştırılmış bir geçici dosyaya yazılır,
        /// sonra 500'lük parçalar halinde sunucuya gönderilir.
        /// </summary>
        public static async Task<Durum> YayinlaAsync(int yayinId, Ayar a, int limit,
            IProgress<string> ilerleme, CancellationToken ct)
        {
            // The permit is taken before the try, and the finally both releases it and deletes the
            // temp file.
            await _kilit.WaitAsync(ct).ConfigureAwait(false);
            string gecici = GeciciYol(yayinId);
            try
            {
                if (ilerleme != null) ilerleme.Report("Ürünler okunuyor…");
                // The scan runs on the thread pool with counting on, so totals are complete and
                // the caller's thread stays free.
                TaramaSonucu tarama = await Task.Run(delegate
                {
                    EskiGeciciDosyalariSil();
                    return DosyayaTara(yayinId, a, limit, true, gecici, ct);
                }, ct).ConfigureAwait(false);
                // Counts are saved before the results are checked, so they persist even when
                // publishing stops here.
                TaramaKaydet(yayinId, tarama, limit);
                if (tarama.Alinan == 0)
                {
                    // Products exist but none were taken, which happens when the limit is zero.
                    if (tarama.Toplam > 0) throw new XmlYayinHatasi("Bu XML'in ürün limiti yok; ürün yayınlamak için bu XML'e paket alın.");
                    throw new XmlYayinHatasi("XML'e girecek ürün yok: otomatik tedarikçi seçin ya da Ürün Listesi'nden ürün ekleyin.");
                }
                // The permit is still held, so no background upload can interleave with this one.
                Durum d = await DosyadanYukleAsync(yayinId, a, limit, gecici, tarama, ilerleme, ct).ConfigureAwait(false);
                // Null means the server reported a limit above the one the scan used.
                if (d == null) throw new XmlYayinHatasi("Bu XML'in ürün limiti değişti; pencereyi yenileyip yeniden deneyin.");
                return d;
            }
            finally { GeciciSil(gecici); _kilit.Release(); }
        }

        /// <summary>
        /// Geçici dosyayı parça parça sunucuya aktarır, yüklemeyi bitirir ve sonucu ayara yazar.
        /// Sunucudaki limit yereldekinden büyükse null döner.
        /// </summary>
        private static async Task<Durum> DosyadanYukleAsync(int yayinId, Ayar a, int limit, string gecici,
            TaramaSonucu tarama, IProgress<string> ilerleme, CancellationToken ct)
        {
            // The server is told the line count and the image mode before any data.
            JObject basladi = await IstekAsync(new JObject
            {
                ["action"] = "yukle_basla", ["yayin_id"] = yayinId, ["toplam"] = tarama.Alinan,
                ["orijinal_resim"] = a.OrijinalResim
            }, ct).ConfigureAwait(false);
            // This id ties the chunks and the finish call together; an absent one is sent as an
            // empty string.
            string yuklemeId = basladi["yukleme_id"] != null ? basladi["yukleme_id"].ToString() : "";
            // A missing server limit falls back to the local one, which is not greater, so the
            // upload goes on.
            if (Tam(basladi["limit"], limit) > limit) return null;

            // The file was fully flushed and closed by DosyayaTara before this reopen.
            using (FileStream dosya = new FileStream(gecici, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (GZipStream gz = new GZipStream(dosya, CompressionMode.Decompress))
            using (StreamReader okuyucu = new StreamReader(gz, new UTF8Encoding(false)))
            {
                int gonderilen = 0;
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    StringBuilder sb = new StringBuilder();
                    // The request is built by hand so each stored line is appended as is, without
                    // parsing it again; JsonConvert.ToString quotes and escapes the upload id.
                    sb.Append("{\"action\":\"yukle_parca\",\"yayin_id\":")
                      .Append(yayinId.ToString(CultureInfo.InvariantCulture))
                      .Append(",\"yukleme_id\":").Append(JsonConvert.ToString(yuklemeId)).Append(",\"urunler\":[");
                    int n = 0;
                    string satir;
                    // Up to 500 non-empty lines per request: 1201 lines go as 500, 500 and 201,
                    // and the next pass finds none and stops.
                    while (n < ParcaBoyutu && (satir = okuyucu.ReadLine()) != null)
                    {
                        // Blank lines are skipped and do not count toward the chunk size.
                        if (satir.Length == 0) continue;
                        if (n > 0) sb.Append(',');
                        sb.Append(satir);
                        n++;
                    }
                    // A pass that read nothing sends no request, so no empty array is ever sent.
                    if (n == 0) break;
                    sb.Append("]}");
                    gonderilen += n;
                    if (ilerleme != null) ilerleme.Report("Gönderiliyor: " + gonderilen.ToString("N0", Tr) + " / " + tarama.Alinan.ToString("N0", Tr));
                    // Chunks go one after another; a failed one throws, ending the upload before
                    // the finish call.
                    await IstekAsync(sb.ToString(), ct).ConfigureAwait(false);
                }
            }

            if (ilerleme != null) ilerleme.Report("XML hazırlanıyor…");
            // The finish call goes out only after every chunk was accepted.
            JObject bitti = await IstekAsync(new JObject
            {
                ["action"] = "yukle_bitir", ["yayin_id"] = yayinId, ["yukleme_id"] = yuklemeId
            }, ct).ConfigureAwait(false);
            // The reply may carry production state; a missing object counts as finished.
            JObject ur = bitti["uretim"] as JObject;
            Durum d;
            // Üretim henüz bitmediyse tamamlanana kadar adım adım ilerletilir.
            if (ur != null && !Mantiksal(ur["bitti"])) d = await UretimiTamamlaAsync(yayinId, ilerleme, ct).ConfigureAwait(false);
            else { d = DurumCoz(bitti); ListeyiKaydet(d); }
            // Reached only after the server accepted the whole upload, so a failed upload leaves
            // these fields unchanged.
            DosyaGuncelle(delegate(AyarDosyasi dd)
            {
                Ayar cur;
                // With no stored entry, the passed settings are stored so the digest and time have
                // a home.
                if (!dd.Yayinlar.TryGetValue(yayinId, out cur) || cur == null) dd.Yayinlar[yayinId] = cur = a;
                cur.SonOzet = tarama.Ozet;
                cur.SonYukleme = DateTime.Now;
                cur.SonHata = "";
                // Counts are taken only from a full scan, the same rule TaramaKaydet keeps.
                if (tarama.TamSayildi) { cur.SonToplam = tarama.Toplam; cur.SonKesilen = tarama.Kesilen; cur.SonLimit = limit; cur.SonSayim = DateTime.Now; }
                // Also marks the time of the last successful contact.
                dd.SonCanli = DateTime.Now;
            });
            return d;
        }

        #endregion

        #region Arka plan denetimi

        /// <summary>Arka plan denetimi aynı anda yalnız bir kez çalışır.</summary>
        private static int _arkaPlanCalisiyor;

        public static async Task ArkaPlanAsync(CancellationToken ct)
        {
            // Exchange returns the previous value, so a second call made while one runs sees 1 and
            // returns; the finally resets it to 0.
            if (Interlocked.Exchange(ref _arkaPlanCalisiyor, 1) == 1) return;
            try
            {
                // Without a session token no request is made.
                if (string.IsNullOrWhiteSpace(GlobalSettings.Token)) return;
                AyarDosyasi dosya = DosyaOku();
                // Snapshot, at round start, of the XML ids whose settings have Otomatik on.
                List<int> otomatikler = dosya.Yayinlar.Where(delegate(KeyValuePair<int, Ayar> k)
                    { return k.Value != null && k.Value.Otomatik; }).Select(delegate(KeyValuePair<int, Ayar> k) { return k.Key; }).ToList();
                // No XML is automatic, so the round ends before any request.
                if (otomatikler.Count == 0) return;

                // Elle yayınlama sürüyorsa bu tur atlanır.
                if (_kilit.CurrentCount == 0) return;

                // Bu turda zaten yüklenmiş XML'ler yeniden ele alınmaz.
                DateTime turBasi = DateTime.Now;
                // The "canli" reply is decoded and saved like every other status reply.
                JObject durumJ = await IstekAsync(new JObject { ["action"] = "canli" }, ct).ConfigureAwait(false);
                Durum durum = DurumCoz(durumJ);
                ListeyiKaydet(durum);
                // Recorded only after the status call succeeded.
                DosyaGuncelle(delegate(AyarDosyasi d) { d.SonCanli = DateTime.Now; });

                foreach (int id in otomatikler)
                {
                    ct.ThrowIfCancellationRequested();
                    Yayin y = durum.Bul(id);
                    // XMLs the server no longer lists or reports as not valid are skipped.
                    if (y == null || !y.Gecerli) continue;
                    try
                    {
                        // Yarım kalmış bir üretim varsa önce o bitirilir.
                        if (y.UretimYuzde != null) await UretimiTamamlaAsync(id, null, ct).ConfigureAwait(false);
                        // A negative server limit becomes zero.
                        int limit = Math.Max(0, y.Limit);

                        // The permit is taken per XML, so a manual publish can run between two
                        // XMLs of one round.
                        await _kilit.WaitAsync(ct).ConfigureAwait(false);
                        string gecici = GeciciYol(id);
                        try
                        {
                            // Settings are re-read under the permit, so an upload finished
                            // meanwhile is seen.
                            Ayar a = AyarOku(id);
                            // Any continue inside this try still runs the finally, so the permit
                            // is released and the temp file deleted.
                            if (a.SonYukleme >= turBasi) continue;

                            int elEklenen, elCikarilan;
                            // Only the added count is used, to tell whether manual products exist.
                            SecimSay(id, out elEklenen, out elCikarilan);
                            // Hiç kaynak ya da elle eklenen ürün yoksa yalnızca boş sayım kaydedilir.
                            if (a.Tedarikciler.Count == 0 && elEklenen == 0) { TaramaKaydet(id, new TaramaSonucu { TamSayildi = true }, limit); continue; }

                            // An XML never uploaded has SonYukleme at DateTime.MinValue, so the
                            // span is huge and this is true.
                            bool vakti = (DateTime.Now - a.SonYukleme).TotalHours >= 12;
                            // A full count is also forced when the last one is 12 hours old or the
                            // server limit differs from the one last counted against.
                            bool tamSay = vakti || (DateTime.Now - a.SonSayim).TotalHours >= 12 || a.SonLimit != limit;
                            // Counting on means TaramaKaydet can store fresh totals; with it off
                            // the scan stops once the limit is full.
                            TaramaSonucu tarama = await Task.Run(delegate
                            {
                                EskiGeciciDosyalariSil();
                                return DosyayaTara(id, a, limit, tamSay, gecici, ct);
                            }, ct).ConfigureAwait(false);
                            // Counts are saved even when no upload follows.
                            TaramaKaydet(id, tarama, limit);
                            // Boş XML yüklenmez.
                            if (tarama.Alinan == 0) continue;
                            // 12 saat dolmadıysa ve ürünler değişmediyse yeniden yüklenmez.
                            if (!vakti && tarama.Ozet == a.SonOzet) continue;

                            // The returned state is not used; a null result, meaning the server
                            // limit is larger, just ends work on this XML for the round.
                            await DosyadanYukleAsync(id, a, limit, gecici, tarama, null, ct).ConfigureAwait(false);
                        }
                        finally { GeciciSil(gecici); _kilit.Release(); }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // The error is stored with a tr-TR timestamp, and a failure to store it is
                        // swallowed so the loop continues with the next XML.
                        try { DosyaGuncelle(delegate(AyarDosyasi d) { Ayar cur; if (d.Yayinlar.TryGetValue(id, out cur) && cur != null) cur.SonHata = DateTime.Now.ToString("dd.MM.yyyy HH:mm", Tr) + " " + ex.Message; }); } catch { }
                    }
                }
            }
            catch (OperationCanceledException) { return; }
            catch { return; }
            finally { Interlocked.Exchange(ref _arkaPlanCalisiyor, 0); }
        }

        #endregion
        
    }
}
