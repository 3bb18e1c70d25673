/*
 * Stores a web-scraping supplier setup and its product-link queue in SQLite, and writes scraped
 * products into the shared product table. A supplier is saved with KaynakKaydet, which also queues
 * its links. ListeZamaniMi and ListeBitti control when list pages are read again, and LinkleriEkle
 * or LinkHazirla add links. SiradakiLink picks the next link to scan. UrunYaz then either
 * refreshes price and stock or creates a new product, closing each link through LinkHata,
 * LinkListeSayfasi or LinkTamam. Ozetler and Linkler read the same tables back for the monitoring
 * tab. Each public call opens its own connection through Ac.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Veri <-> SQLite köprüsü. Kendi bağlantısı (WAL, BusyTimeout) ile çalışır.
    /// </summary>
    internal static class WebBotVeri
    {
        /// <summary>Tedarikçi kaynak linki için kullanılan sahte URL öneki.</summary>
        public const string LinkOnEki = "manuel://web/";

        /// <summary>
        /// Used for every timestamp and number written as text, so the stored format does not
        /// depend on the user's regional settings.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>Şema hazırlığı (CREATE ... + kanonik kolonu) her bağlantıda değil,
        /// süreç içinde bir kez yapılır.</summary>
        private static bool _semaHazir;
        /// <summary>
        /// Guards the one-time schema setup when several threads open their first connections at
        /// the same moment.
        /// </summary>
        private static readonly object SemaKilidi = new object();

        /// <summary>
        /// WAL journaling lets readers run while a writer works. BusyTimeout makes a locked
        /// database wait up to 15000 ms before a command fails.
        /// </summary>
        private static string Baglanti => "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";

        /// <summary>
        /// Copied into sorumluluk_metni on every save, together with the saving user and the time.
        /// </summary>
        public const string SorumlulukMetni =
            "Bu siteden ürün almaya yetkim var, sorumluluk bana aittir.";

        private static string Simdi()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv);
        }

        /// <summary>
        /// Every call returns a new open connection that the caller must dispose. The first
        /// connection in the process also creates or upgrades the schema.
        /// </summary>
        private static SQLiteConnection Ac()
        {
            var conn = new SQLiteConnection(Baglanti);
            conn.Open();
            SemaHazirla(conn);
            return conn;
        }

        /// <summary>Tüm şema süreç içinde tek seferde hazırlanır.</summary>
        private static void SemaHazirla(SQLiteConnection conn)
        {
            // The flag is checked once without the lock as a fast path, and again inside the lock
            // so that only one thread runs the DDL.
            if (_semaHazir) return;
            lock (SemaKilidi)
            {
                if (_semaHazir) return;
                using (var cmd = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS web_bot_kaynaklari (
    kaynak_adi TEXT PRIMARY KEY,
    ayar_json TEXT NOT NULL,
    aktif INTEGER NOT NULL DEFAULT 1,
    sorumluluk_tarihi TEXT,
    sorumluluk_uye TEXT,
    sorumluluk_metni TEXT,
    olusturma_tarihi TEXT,
    son_liste_tarihi TEXT,
    liste_istendi INTEGER NOT NULL DEFAULT 0,
    durum TEXT
);
CREATE TABLE IF NOT EXISTS web_bot_linkleri (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    kaynak_adi TEXT NOT NULL,
    link TEXT NOT NULL,
    urun_kodu TEXT,
    kategori_ipucu TEXT,
    durum TEXT,
    mesaj TEXT,
    ilk_gorulme TEXT,
    son_listede TEXT,
    son_tarama TEXT,
    son_basarili TEXT,
    ardisik_hata INTEGER NOT NULL DEFAULT 0,
    kanonik TEXT,
    UNIQUE(kaynak_adi, link)
);
CREATE INDEX IF NOT EXISTS idx_web_bot_linkleri_sira ON web_bot_linkleri(kaynak_adi, son_tarama);
CREATE INDEX IF NOT EXISTS idx_web_bot_linkleri_kod ON web_bot_linkleri(kaynak_adi, urun_kodu);", conn)) cmd.ExecuteNonQuery();

                // Aynı ürüne giden birden çok link kanonik URL üzerinden tek kayda indirilir.
                bool kanonikVar = false;
                // Reads the column list so that an existing web_bot_linkleri table that lacks
                // kanonik gets the column added instead of failing later queries.
                using (var pc = new SQLiteCommand("PRAGMA table_info(web_bot_linkleri);", conn))
                using (var k = pc.ExecuteReader())
                    while (k.Read()) if (string.Equals(Convert.ToString(k["name"]), "kanonik", StringComparison.OrdinalIgnoreCase)) kanonikVar = true;
                if (!kanonikVar)
                    using (var k = new SQLiteCommand("ALTER TABLE web_bot_linkleri ADD COLUMN kanonik TEXT;", conn)) k.ExecuteNonQuery();
                // The (kaynak_adi, kanonik) index serves the duplicate-product lookup in UrunYaz,
                // which matches on the kanonik column.
                using (var k = new SQLiteCommand("CREATE INDEX IF NOT EXISTS idx_web_bot_linkleri_kanonik ON web_bot_linkleri(kaynak_adi, kanonik);", conn)) k.ExecuteNonQuery();
                // The flag is set only after every step succeeds. If any step throws, the next Ac
                // call tries the whole setup again.
                _semaHazir = true;
            }
        }

        /// <summary>urun_kaynaklari için kaynak linki: önek + site host'u + kaynak adı.</summary>
        public static string KaynakLinki(WebBotAyar ayar)
        {
            // The host comes from the first list page, or from the sample product link when there
            // are no list pages. If neither parses as a URI, the host stays empty and the link
            // becomes just the prefix plus "?" and the name.
            string host = "";
            try { host = new Uri(ayar.ListeSayfalari.FirstOrDefault() ?? ayar.OrnekUrunLinki).Host; }
            catch { }
            return LinkOnEki + host + "?" + ayar.KaynakAdi;
        }

        /// <summary>
        /// Returns an error message, or null when the name is acceptable. Runs of whitespace
        /// collapse to one space before the checks, so "A   B " is measured and compared as "A B".
        /// </summary>
        public static string KaynakAdiHatasi(string ad, bool yeniMi)
        {
            var a = Regex.Replace((ad ?? "").Trim(), @"\s+", " ");
            if (a.Length == 0) return "Tedarikçi adı boş olamaz.";
            if (a.Length > 100) return "Tedarikçi adı en fazla 100 karakter olabilir.";
            // An existing supplier being edited skips the duplicate check, because its own row
            // would match itself.
            if (!yeniMi) return null;
            // The duplicate check runs against urun_kaynaklari, not web_bot_kaynaklari. It also
            // catches suppliers that exist only outside this bot. Names are compared trimmed and
            // case-insensitive under the current culture.
            using (var conn = Ac())
            using (var cmd = new SQLiteCommand("SELECT kaynak_adi FROM urun_kaynaklari;", conn))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    if (string.Equals(Convert.ToString(r.GetValue(0)).Trim(), a, StringComparison.CurrentCultureIgnoreCase))
                        return "Bu adla bir tedarikçi zaten var: " + r.GetValue(0);
            return null;
        }

        public static void KaynakKaydet(WebBotAyar ayar, string uye)
        {
            // The name is normalized before serialization, so the stored JSON and the key column
            // hold the same cleaned name.
            ayar.KaynakAdi = Regex.Replace((ayar.KaynakAdi ?? "").Trim(), @"\s+", " ");
            var json = JsonConvert.SerializeObject(ayar);
            // The settings row, the link resets and the urun_kaynaklari row are written in one
            // transaction, so a failure leaves none of them half-saved.
            using (var conn = Ac())
            using (var tx = conn.BeginTransaction())
            {
                bool mevcut;
                using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM web_bot_kaynaklari WHERE kaynak_adi = @a;", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@a", ayar.KaynakAdi);
                    mevcut = Convert.ToInt64(cmd.ExecuteScalar()) > 0;
                }
                // On update, olusturma_tarihi and durum keep their old values. Both paths set
                // liste_istendi = 1, so the next ListeZamaniMi check returns true and list pages
                // are read again.
                using (var cmd = new SQLiteCommand(mevcut
                    ? @"UPDATE web_bot_kaynaklari SET ayar_json = @j, sorumluluk_tarihi = @t, sorumluluk_uye = @u, sorumluluk_metni = @m,
                        liste_istendi = 1, aktif = 1 WHERE kaynak_adi = @a;"
                    : @"INSERT INTO web_bot_kaynaklari (kaynak_adi, ayar_json, aktif, sorumluluk_tarihi, sorumluluk_uye, sorumluluk_metni, olusturma_tarihi, liste_istendi, durum)
                        VALUES (@a, @j, 1, @t, @u, @m, @t, 1, 'Ürün listesi bekleniyor');", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@a", ayar.KaynakAdi);
                    cmd.Parameters.AddWithValue("@j", json);
                    cmd.Parameters.AddWithValue("@t", Simdi());
                    cmd.Parameters.AddWithValue("@u", uye ?? "");
                    cmd.Parameters.AddWithValue("@m", SorumlulukMetni);
                    cmd.ExecuteNonQuery();
                }
                // Yeniden kaydet = hatalı linkleri yeniden dene
                if (mevcut)
                    using (var cmd = new SQLiteCommand(@"UPDATE web_bot_linkleri SET son_tarama = NULL WHERE kaynak_adi = @a AND ardisik_hata > 0 AND IFNULL(durum, '') NOT IN ('Silindi', 'Tekrar', 'Liste');", conn, tx))
                    { cmd.Parameters.AddWithValue("@a", ayar.KaynakAdi); cmd.ExecuteNonQuery(); }
                // Adds the supplier to urun_kaynaklari only when no row with this name exists. An
                // existing row keeps its kaynak_linki and aktif_pasif.
                using (var cmd = new SQLiteCommand(@"
INSERT INTO urun_kaynaklari (kaynak_adi, kaynak_linki, aktif_pasif)
SELECT @a, @l, 'Aktif' WHERE NOT EXISTS (SELECT 1 FROM urun_kaynaklari WHERE kaynak_adi = @a);", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@a", ayar.KaynakAdi);
                    cmd.Parameters.AddWithValue("@l", KaynakLinki(ayar));
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            // Ayarlardaki ürün linkleri kuyruğa alınır
            if (ayar.UrunLinkleri.Count > 0) LinkleriEkle(ayar.KaynakAdi, ayar.UrunLinkleri, "");
        }

        /// <summary>
        /// Returns null when no supplier has this name. The JSON literal "null" gives a default
        /// settings object. KaynakAdi is always taken from the key, whatever the JSON holds.
        /// </summary>
        public static WebBotAyar AyarGetir(string kaynakAdi)
        {
            using (var conn = Ac())
            using (var cmd = new SQLiteCommand("SELECT ayar_json FROM web_bot_kaynaklari WHERE kaynak_adi = @a;", conn))
            {
                cmd.Parameters.AddWithValue("@a", kaynakAdi);
                var json = cmd.ExecuteScalar();
                if (json == null || json == DBNull.Value) return null;
                var ayar = JsonConvert.DeserializeObject<WebBotAyar>(json.ToString()) ?? new WebBotAyar();
                ayar.KaynakAdi = kaynakAdi;
                return ayar;
            }
        }

        /// <summary>
        /// Returns a supplier only when the bot row is active and its urun_kaynaklari row is
        /// 'Aktif' or NULL. Suppliers without an urun_kaynaklari row are dropped by the inner join.
        /// </summary>
        public static List<WebBotAyar> AktifKaynaklar()
        {
            var liste = new List<WebBotAyar>();
            using (var conn = Ac())
            using (var cmd = new SQLiteCommand(@"
SELECT w.kaynak_adi, w.ayar_json FROM web_bot_kaynaklari w
JOIN urun_kaynaklari k ON k.kaynak_adi = w.kaynak_adi
WHERE w.aktif = 1 AND IFNULL(k.aktif_pasif, 'Aktif') = 'Aktif';", conn))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    // A row whose JSON fails to parse, or parses to null, is skipped silently so
                    // the other suppliers are still returned.
                    try
                    {
                        var ayar = JsonConvert.DeserializeObject<WebBotAyar>(Convert.ToString(r.GetValue(1)));
                        if (ayar == null) continue;
                        ayar.KaynakAdi = Convert.ToString(r.GetValue(0));
                        liste.Add(ayar);
                    }
                    catch { }
                }
            return liste;
        }

        /// <summary>
        /// True when a list read was requested, or when no valid last-read time is stored. Also
        /// true when the last read is more than 24 hours old, for example 25 hours ago. An unknown
        /// supplier returns false.
        /// </summary>
        public static bool ListeZamaniMi(string kaynakAdi)
        {
            using (var conn = Ac())
            using (var cmd = new SQLiteCommand("SELECT liste_istendi, IFNULL(son_liste_tarihi, '') FROM web_bot_kaynaklari WHERE kaynak_adi = @a;", conn))
            {
                cmd.Parameters.AddWithValue("@a", kaynakAdi);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return false;
                    if (Convert.ToInt64(r.GetValue(0)) != 0) return true;
                    DateTime son;
                    if (!DateTime.TryParseExact(Convert.ToString(r.GetValue(1)), "yyyy-MM-dd HH:mm:ss", Inv,
                        DateTimeStyles.None, out son)) return true;
                    return DateTime.Now - son > TimeSpan.FromHours(24);
                }
            }
        }

        /// <summary>
        /// Clears the request flag and records the finish time. The status text is stored as given,
        /// with null becoming an empty string.
        /// </summary>
        public static void ListeBitti(string kaynakAdi, bool basarili, string durum)
        {
            using (var conn = Ac())
            using (var cmd = new SQLiteCommand("UPDATE web_bot_kaynaklari SET son_liste_tarihi = @t, liste_istendi = 0, durum = @d WHERE kaynak_adi = @a;", conn))
            {
                cmd.Parameters.AddWithValue("@a", kaynakAdi);
                // Hata olursa 24 saat bekletme; bir saat sonra tekrar dene
                cmd.Parameters.AddWithValue("@t", basarili ? Simdi() : DateTime.Now.AddHours(-23).ToString("yyyy-MM-dd HH:mm:ss", Inv));
                cmd.Parameters.AddWithValue("@d", durum ?? "");
                cmd.ExecuteNonQuery();
            }
        }

        public static void DurumYaz(string kaynakAdi, string durum)
        {
            using (var conn = Ac())
            using (var cmd = new SQLiteCommand("UPDATE web_bot_kaynaklari SET durum = @d WHERE kaynak_adi = @a;", conn))
            {
                cmd.Parameters.AddWithValue("@a", kaynakAdi);
                cmd.Parameters.AddWithValue("@d", durum ?? "");
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Forces a fresh list read and reactivates the supplier, and also puts its links back in
        /// the scan queue.
        /// </summary>
        public static void ListeIste(string kaynakAdi)
        {
            using (var conn = Ac())
            {
                using (var cmd = new SQLiteCommand("UPDATE web_bot_kaynaklari SET liste_istendi = 1, aktif = 1 WHERE kaynak_adi = @a;", conn))
                {
                    cmd.Parameters.AddWithValue("@a", kaynakAdi);
                    cmd.ExecuteNonQuery();
                }
                // Fiyat/stok yenilemesi: linkler yeniden sıraya girer
                // (Silindi/Tekrar kararları korunur, Liste linkleri yeniden beklemeye alınır)
                using (var cmd = new SQLiteCommand(@"
UPDATE web_bot_linkleri SET son_tarama = NULL, durum = CASE WHEN durum = 'Liste' THEN 'Bekliyor' ELSE durum END
WHERE kaynak_adi = @a AND IFNULL(durum, '') NOT IN ('Silindi', 'Tekrar');", conn))
                { cmd.Parameters.AddWithValue("@a", kaynakAdi); cmd.ExecuteNonQuery(); }
            }
        }

        /// <summary>
        /// Switches only the bot's own aktif flag. The aktif_pasif value in urun_kaynaklari, which
        /// AktifKaynaklar also checks, is not changed.
        /// </summary>
        public static void AktifYap(string kaynakAdi, bool aktif)
        {
            using (var conn = Ac())
            using (var cmd = new SQLiteCommand("UPDATE web_bot_kaynaklari SET aktif = @k WHERE kaynak_adi = @a;", conn))
            {
                cmd.Parameters.AddWithValue("@a", kaynakAdi);
                cmd.Parameters.AddWithValue("@k", aktif ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        // --- link kuyruğu ---

        public static string NormalLink(string link)
        {
            // A null link throws inside the try and falls to the catch, which returns an empty
            // string. Other text that is not a valid URI comes back trimmed but otherwise
            // unchanged.
            try
            {
                var u = new Uri(link.Trim());
                // Keeps the query parameters in their original order and drops only tracking
                // parameters. Empty segments from "&&" or a trailing "&" are dropped as well.
                var kalan = string.Join("&", (u.Query ?? "").TrimStart('?').Split('&')
                    .Where(p => p.Length > 0 && !Regex.IsMatch(p, @"^(utm_[a-z]+|gclid|fbclid|yclid|msclkid|ref|srsltid)=", RegexOptions.IgnoreCase)));
                return u.GetLeftPart(UriPartial.Path) + (kalan.Length > 0 ? "?" + kalan : "");
            }
            catch { return (link ?? "").Trim(); }
        }

        /// <summary>Linkten izleme/oturum parametreleri silinir; sadece ürünü tarif edenler
        /// kalır. Kuyruk anahtarı da bu olur — aynı ürün farklı tıklama parametreleriyle iki kez
        /// sırada beklemez.</summary>
        public static string UrunLinkiNormal(string link)
        {
            try
            {
                var u = new Uri(link.Trim());
                // Everything from the first "/ref=" in the path onward is removed.
                var path = Regex.Replace(u.AbsolutePath, @"/ref=.*$", ""); // Amazon: /dp/X/ref=sr_1_5
                var kalan = string.Join("&", (u.Query ?? "").TrimStart('?').Split('&')
                    .Where(p => p.Length > 0 && !Regex.IsMatch(p,
                        @"^(utm_[a-z]+|gclid|fbclid|yclid|msclkid|srsltid|ref|ref_|qid|sr|dib|dib_tag|crid|sprefix|keywords|pd_rd_[a-z]+|pf_rd_[a-z]+|_encoding|spm|scm|psc|th|smid|content-id|linkcode|tag|linkid|camp|creative|ascsubtag)=",
                        RegexOptions.IgnoreCase)));
                // The URL is rebuilt from scheme, authority, path and the remaining query, so any
                // fragment is dropped.
                return u.Scheme + "://" + u.Authority + path + (kalan.Length > 0 ? "?" + kalan : "");
            }
            catch { return NormalLink(link); }
        }

        /// <summary>Sayfadan gelen canonical URL aynı siteye aitse kuyruk anahtarı o olur.</summary>
        private static string KanonikAnahtar(string kanonik, string link)
        {
            // Picks the queue key for duplicate detection. The page's canonical URL is used only
            // when its host matches the link's host.
            try
            {
                if (!string.IsNullOrWhiteSpace(kanonik))
                {
                    var ca = new Uri(kanonik).Host.Replace("www.", "");
                    var la = new Uri(link).Host.Replace("www.", "");
                    if (string.Equals(ca, la, StringComparison.OrdinalIgnoreCase))
                        return UrunLinkiNormal(kanonik);
                }
            }
            catch { }
            // If the canonical URL is missing, points to another host, or fails to parse, the link
            // itself is normalized and used instead.
            return UrunLinkiNormal(link);
        }

        /// <summary>
        /// Returns how many links were newly queued. Links that already exist are not counted; they
        /// only get son_listede refreshed, and a category hint is filled in where none is stored
        /// yet.
        /// </summary>
        public static int LinkleriEkle(string kaynakAdi, IEnumerable<string> linkler, string kategoriIpucu)
        {
            int eklenen = 0;
            // One timestamp is shared by the whole batch, so every link seen in this list read
            // gets the same ilk_gorulme and son_listede values.
            var son = Simdi();
            using (var conn = Ac())
            using (var tx = conn.BeginTransaction())
            {
                using (var ekle = new SQLiteCommand(@"
INSERT OR IGNORE INTO web_bot_linkleri (kaynak_adi, link, kategori_ipucu, durum, ilk_gorulme, son_listede)
VALUES (@a, @l, @k, 'Bekliyor', @t, @t);", conn, tx))
                using (var guncelle = new SQLiteCommand(@"
UPDATE web_bot_linkleri SET son_listede = @t,
    kategori_ipucu = CASE WHEN IFNULL(kategori_ipucu, '') = '' THEN @k ELSE kategori_ipucu END
WHERE kaynak_adi = @a AND link = @l;", conn, tx))
                {
                    ekle.Parameters.AddWithValue("@a", kaynakAdi);
                    ekle.Parameters.AddWithValue("@k", kategoriIpucu ?? "");
                    ekle.Parameters.AddWithValue("@t", son);
                    // Both commands are prepared once; only the @l value changes inside the loop.
                    // The whole batch is one transaction.
                    var pEkleLink = ekle.Parameters.Add("@l", System.Data.DbType.String);
                    guncelle.Parameters.AddWithValue("@a", kaynakAdi);
                    guncelle.Parameters.AddWithValue("@k", kategoriIpucu ?? "");
                    guncelle.Parameters.AddWithValue("@t", son);
                    var pGuncLink = guncelle.Parameters.Add("@l", System.Data.DbType.String);
                    // Links are normalized before de-duplication. For example, "x?utm_source=a"
                    // and "x" become the same key and produce only one insert.
                    foreach (var raw in linkler.Select(UrunLinkiNormal).Where(x => x.Length > 0).Distinct())
                    {
                        pEkleLink.Value = raw;
                        // INSERT OR IGNORE relies on UNIQUE(kaynak_adi, link). Zero affected rows
                        // means the link is already queued, and only then does the update run.
                        if (ekle.ExecuteNonQuery() > 0) eklenen++;
                        else { pGuncLink.Value = raw; guncelle.ExecuteNonQuery(); }
                    }
                }
                tx.Commit();
            }
            return eklenen;
        }

        /// <summary>Kuyruktan sıradaki ürün kodlu link: taraması sıfırlanmış olanlar önce,
        /// sonra en eskiden taranan; hatalı linkler bir saat sonra yeniden denenir.
        /// Silindi, Tekrar ve Liste durumundaki linkler seçilmez.</summary>
        public static WebBotLink SiradakiLink(string kaynakAdi, int araliksaat)
        {
            // The rescan interval is clamped to at least one hour. With araliksaat 6, a link
            // scanned 7 hours ago is due again.
            var buyukOlmayan = DateTime.Now.AddHours(-Math.Max(1, araliksaat)).ToString("yyyy-MM-dd HH:mm:ss", Inv);
            // A link with errors is retried one hour after its last scan, even when the normal
            // interval is longer.
            var hataBekleme = DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss", Inv);
            // Only links that already have a product code are picked. Links without a code reach
            // UrunYaz through LinkHazirla instead.
            using (var conn = Ac())
            using (var cmd = new SQLiteCommand(@"
SELECT id, link, IFNULL(urun_kodu, ''), IFNULL(kategori_ipucu, ''), ardisik_hata FROM web_bot_linkleri
WHERE kaynak_adi = @a AND IFNULL(durum, '') NOT IN ('Silindi', 'Tekrar', 'Liste') AND IFNULL(urun_kodu, '') <> ''
  AND (son_tarama IS NULL OR son_tarama < @e OR (ardisik_hata > 0 AND son_tarama < @h))
ORDER BY CASE WHEN son_tarama IS NULL THEN 0 ELSE 1 END, son_tarama, id
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@a", kaynakAdi);
                cmd.Parameters.AddWithValue("@e", buyukOlmayan);
                cmd.Parameters.AddWithValue("@h", hataBekleme);
                using (var r = cmd.ExecuteReader())
                {
                    // Returns null when nothing is due yet.
                    if (!r.Read()) return null;
                    return new WebBotLink
                    {
                        Id = r.GetInt64(0),
                        KaynakAdi = kaynakAdi,
                        Link = Convert.ToString(r.GetValue(1)),
                        UrunKodu = Convert.ToString(r.GetValue(2)),
                        KategoriIpucu = Convert.ToString(r.GetValue(3)),
                        ArdisikHata = Convert.ToInt32(r.GetValue(4)),
                    };
                }
            }
        }

        /// <summary>Bildirilen URL kuyruğa düşer (varsa yeniden beklemeye alınır) ve satırı döner.</summary>
        public static WebBotLink LinkHazirla(string kaynakAdi, string link)
        {
            // The link is normalized first, so it matches the key LinkleriEkle would have stored
            // for the same product.
            var raw = UrunLinkiNormal(link); // kuyruk anahtarı yalnız ürünü tarif eden parça
            using (var conn = Ac())
            using (var tx = conn.BeginTransaction())
            {
                using (var cmd = new SQLiteCommand(@"
INSERT OR IGNORE INTO web_bot_linkleri (kaynak_adi, link, kategori_ipucu, durum, ilk_gorulme, son_listede)
VALUES (@a, @l, '', 'Bekliyor', @t, @t);", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@a", kaynakAdi);
                    cmd.Parameters.AddWithValue("@l", raw);
                    cmd.Parameters.AddWithValue("@t", Simdi());
                    cmd.ExecuteNonQuery();
                }
                // Resets the row to a fresh, uncoded 'Bekliyor' state. The exception is an active
                // row with a code whose product still exists in urun_tablosu: that row is left
                // unchanged, so UrunYaz refreshes its price and stock instead of creating a new
                // product.
                using (var cmd = new SQLiteCommand(@"
UPDATE web_bot_linkleri SET urun_kodu = '', durum = 'Bekliyor', mesaj = '', ardisik_hata = 0
WHERE kaynak_adi = @a AND link = @l
  AND NOT (IFNULL(urun_kodu, '') <> '' AND IFNULL(durum, '') NOT IN ('Silindi', 'Tekrar', 'Liste')
           AND EXISTS (SELECT 1 FROM urun_tablosu u WHERE u.kaynak_adi = @a AND u.urun_kodu = web_bot_linkleri.urun_kodu));", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@a", kaynakAdi);
                    cmd.Parameters.AddWithValue("@l", raw);
                    cmd.ExecuteNonQuery();
                }
                WebBotLink sonuc;
                // The row is read back inside the same transaction, so the result reflects the
                // insert and the reset above.
                using (var cmd = new SQLiteCommand("SELECT id, link, IFNULL(urun_kodu, ''), IFNULL(kategori_ipucu, ''), ardisik_hata FROM web_bot_linkleri WHERE kaynak_adi = @a AND link = @l;", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@a", kaynakAdi);
                    cmd.Parameters.AddWithValue("@l", raw);
                    using (var r = cmd.ExecuteReader())
                    {
                        r.Read();
                        sonuc = new WebBotLink { Id = r.GetInt64(0), KaynakAdi = kaynakAdi, Link = Convert.ToString(r.GetValue(1)), UrunKodu = Convert.ToString(r.GetValue(2)), KategoriIpucu = Convert.ToString(r.GetValue(3)), ArdisikHata = Convert.ToInt32(r.GetValue(4)) };
                    }
                }
                tx.Commit();
                return sonuc;
            }
        }

        /// <summary>
        /// Records a failed scan. Incrementing ardisik_hata and stamping son_tarama makes
        /// SiradakiLink retry the link after an hour.
        /// </summary>
        public static void LinkHata(long id, string durum, string mesaj)
        {
            using (var conn = Ac())
            using (var cmd = new SQLiteCommand(@"
UPDATE web_bot_linkleri SET durum = @d, mesaj = @m, son_tarama = @t, ardisik_hata = ardisik_hata + 1 WHERE id = @i;", conn))
            {
                cmd.Parameters.AddWithValue("@i", id);
                cmd.Parameters.AddWithValue("@d", durum);
                cmd.Parameters.AddWithValue("@m", mesaj ?? "");
                cmd.Parameters.AddWithValue("@t", Simdi());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Link ürün sayfası değil, liste/kategori sayfası → hata sayılmaz
        /// (ardisik_hata artmaz): link Liste olarak işaretlenir ve kuyruk dışı kalır.</summary>
        public static void LinkListeSayfasi(long id, int kartSayisi)
        {
            using (var conn = Ac())
            using (var cmd = new SQLiteCommand(@"
UPDATE web_bot_linkleri SET durum = 'Liste', mesaj = @m, son_tarama = @t WHERE id = @i;", conn))
            {
                cmd.Parameters.AddWithValue("@i", id);
                cmd.Parameters.AddWithValue("@m", "Bu link bir ürün sayfası değil, ürün listesi (" + kartSayisi + " ürün kartı). Ürün oluşturulmadı, taranmıyor.");
                cmd.Parameters.AddWithValue("@t", Simdi());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Closes a successful scan through the caller's connection and transaction, so the update
        /// commits or rolls back with the caller's other writes. The error count goes back to 0.
        /// </summary>
        private static void LinkTamam(SQLiteConnection conn, SQLiteTransaction tx, long id, string urunKodu, string durum, string mesaj, string kanonik = null)
        {
            var son = Simdi();
            using (var cmd = new SQLiteCommand(@"
UPDATE web_bot_linkleri SET urun_kodu = @k, durum = @d, mesaj = @m, son_tarama = @t, son_basarili = @t, ardisik_hata = 0,
    kanonik = COALESCE(@c, kanonik) WHERE id = @i;", conn, tx))
            {
                cmd.Parameters.AddWithValue("@i", id);
                cmd.Parameters.AddWithValue("@k", urunKodu ?? "");
                cmd.Parameters.AddWithValue("@d", durum);
                cmd.Parameters.AddWithValue("@m", mesaj ?? "");
                cmd.Parameters.AddWithValue("@t", son);
                // A null or empty canonical value is sent as NULL, and COALESCE then keeps the
                // kanonik value already stored.
                cmd.Parameters.AddWithValue("@c", string.IsNullOrEmpty(kanonik) ? (object)DBNull.Value : kanonik);
                cmd.ExecuteNonQuery();
            }
        }

        // --- ürün yazımı ---

        public static string UrunKoduUret(SQLiteConnection conn, string kaynakAdi, string link, string sku)
        {
            // The SKU is trimmed and inner whitespace becomes "-". For example, "AB 12 C" becomes
            // "AB-12-C".
            var temiz = Regex.Replace((sku ?? "").Trim(), @"\s+", "-");
            // The SKU is used as the code only when it is 1 to 40 characters long and made of
            // letters, digits, "_", ".", "-" or "/".
            if (temiz.Length > 0 && temiz.Length <= 40 && Regex.IsMatch(temiz, @"^[\p{L}\p{N}_.\-/]+$"))
            {
                // The SKU is rejected if another link of this supplier, or any product of this
                // supplier, already uses it. A row for this same link does not count.
                using (var cmd = new SQLiteCommand(@"
SELECT
  (SELECT COUNT(*) FROM web_bot_linkleri WHERE kaynak_adi = @a AND urun_kodu = @k AND link <> @l) +
  (SELECT COUNT(*) FROM urun_tablosu WHERE kaynak_adi = @a AND urun_kodu = @k);", conn))
                {
                    cmd.Parameters.AddWithValue("@a", kaynakAdi);
                    cmd.Parameters.AddWithValue("@k", temiz);
                    cmd.Parameters.AddWithValue("@l", link);
                    if (Convert.ToInt64(cmd.ExecuteScalar()) == 0) return temiz;
                }
            }
            // The fallback code is "W" plus the first 5 bytes of the link's SHA1 hash as 10 hex
            // digits, which makes an 11-character code that stays the same for the same link.
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                var b = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(link));
                return "W" + BitConverter.ToString(b, 0, 5).Replace("-", "");
            }
        }

        /// <summary>
        /// Outcome of UrunYaz. Durum is one of "Silindi", "Güncel", "Eksik", "Tekrar" or "Eklendi".
        /// The flags say whether a product was created, or whether its price or stock changed.
        /// </summary>
        public sealed class YazmaSonucu
        {
            public string Durum;
            public string Mesaj;
            public bool YeniUrun;
            public bool FiyatDegisti;
            public bool StokDegisti;
        }

        /// <summary>
        /// A link that already has a product code takes the refresh path. A link without one takes
        /// the path that creates a product.
        /// </summary>
        public static YazmaSonucu UrunYaz(WebBotAyar ayar, WebBotLink link, WebBotSayfaVerisi v,
            decimal? tlFiyat, int? stok)
        {
            var sonuc = new YazmaSonucu();

            using (var conn = Ac())
            {
                // Satır hâlâ tabloda mı? (kullanıcı silmiş olabilir)
                bool urunVar = false;
                string urunFiyat = null, urunStok = null;
                if (link.UrunKodu.Length > 0)
                {
                    using (var cmd = new SQLiteCommand("SELECT fiyat, stok FROM urun_tablosu WHERE kaynak_adi = @a AND urun_kodu = @k LIMIT 1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@a", link.KaynakAdi);
                        cmd.Parameters.AddWithValue("@k", link.UrunKodu);
                        using (var r = cmd.ExecuteReader())
                            if (r.Read()) { urunVar = true; urunFiyat = Convert.ToString(r.GetValue(0)); urunStok = Convert.ToString(r.GetValue(1)); }
                    }
                    // A missing product row closes the link as 'Silindi'. SiradakiLink and the
                    // duplicate check then ignore it.
                    if (!urunVar)
                    {
                        using (var te = conn.BeginTransaction())
                        {
                            LinkTamam(conn, te, link.Id, link.UrunKodu, "Silindi", "Ürün tablodan silinmiş; bu link artık taranmıyor.", null);
                            te.Commit();
                        }
                        sonuc.Durum = "Silindi";
                        sonuc.Mesaj = "Ürün silinmiş, link bırakıldı.";
                        return sonuc;
                    }

                    // Fiyat/stok tazeleme: sadece fiyat+stok yazılır, marka/kategori/resim ellenmez
                    using (var te = conn.BeginTransaction())
                    {
                        var sets = new List<string>();
                        var cmd2 = new SQLiteCommand { Connection = conn, Transaction = te };
                        if (tlFiyat.HasValue && tlFiyat.Value > 0)
                        {
                            var eski = ManuelUrunServisi.Sayi(urunFiyat);
                            // Prices are compared at two decimals, so a stored "149.90" and a new
                            // 149.9 count as unchanged. A stored value that is missing or not a
                            // number counts as -1, so any positive new price is written.
                            if (Math.Round(eski ?? -1, 2) != Math.Round(tlFiyat.Value, 2))
                            {
                                // piyasa_fiyati da fiyatla birlikte güncellenir
                                sets.Add("fiyat = @f");
                                sets.Add("piyasa_fiyati = @f");
                                cmd2.Parameters.AddWithValue("@f", tlFiyat.Value.ToString("0.00", Inv));
                                sonuc.FiyatDegisti = true;
                            }
                        }
                        if (stok.HasValue)
                        {
                            var eski = ManuelUrunServisi.Sayi(urunStok);
                            // A stored stock that is missing or not a number counts as -1, so any
                            // reported stock, including 0, is written. The written value is never
                            // below 0.
                            if ((eski ?? -1) != stok.Value)
                            {
                                sets.Add("stok = @s");
                                cmd2.Parameters.AddWithValue("@s", Math.Max(0, stok.Value).ToString(Inv));
                                sonuc.StokDegisti = true;
                            }
                        }
                        // The UPDATE is built only when at least one field changed. With no
                        // changes, neither urun_tablosu nor guncellenme_tarihi is touched.
                        if (sets.Count > 0)
                        {
                            sets.Add("guncellenme_tarihi = @z");
                            cmd2.Parameters.AddWithValue("@z", Simdi());
                            cmd2.Parameters.AddWithValue("@a", link.KaynakAdi);
                            cmd2.Parameters.AddWithValue("@k", link.UrunKodu);
                            cmd2.CommandText = "UPDATE urun_tablosu SET " + string.Join(", ", sets) + " WHERE kaynak_adi = @a AND urun_kodu = @k;";
                            cmd2.ExecuteNonQuery();
                        }
                        cmd2.Dispose();
                        var parca = new List<string>();
                        // tlFiyat.Value is safe here because FiyatDegisti is set only when a price
                        // is present.
                        if (sonuc.FiyatDegisti) parca.Add("fiyat " + urunFiyat + " → " + tlFiyat.Value.ToString("0.00", Inv));
                        if (sonuc.StokDegisti) parca.Add("stok " + urunStok + " → " + stok.Value);
                        if (!tlFiyat.HasValue) parca.Add("fiyat okunamadı, eski fiyat korundu");
                        sonuc.Durum = "Güncel";
                        sonuc.Mesaj = parca.Count > 0 ? string.Join("; ", parca) : "değişiklik yok";
                        // The link is closed in the same transaction as the price and stock
                        // update, and its canonical key is refreshed from this scan.
                        LinkTamam(conn, te, link.Id, link.UrunKodu, sonuc.Durum, sonuc.Mesaj, KanonikAnahtar(v.Kanonik, link.Link));
                        te.Commit();
                    }
                    return sonuc;
                }

                var eksik = new List<string>();
                if (string.IsNullOrWhiteSpace(v.Ad)) eksik.Add("ad");
                // A new product needs a name and a positive price. Without both, the link is
                // recorded as an error and no product is created.
                if (!tlFiyat.HasValue || tlFiyat.Value <= 0) eksik.Add("fiyat");
                if (eksik.Count > 0)
                {
                    LinkHata(link.Id, "Eksik", "Bulunamayan alan: " + string.Join(", ", eksik));
                    sonuc.Durum = "Eksik";
                    sonuc.Mesaj = "Bulunamayan alan: " + string.Join(", ", eksik);
                    return sonuc;
                }

                // Aynı ürün başka linkle zaten var mı? (kanonik anahtar üzerinden kontrol edilir)
                var kanon = KanonikAnahtar(v.Kanonik, link.Link);
                string mevcutKod = null;
                // Another active, coded link of the same supplier matches when its stored
                // canonical key, or its link itself, equals this page's key.
                using (var cmd = new SQLiteCommand(@"
SELECT urun_kodu FROM web_bot_linkleri
WHERE kaynak_adi = @a AND id <> @i AND IFNULL(urun_kodu, '') <> '' AND IFNULL(durum, '') NOT IN ('Silindi', 'Tekrar', 'Liste')
  AND (kanonik = @c OR link = @c)
LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@a", link.KaynakAdi);
                    cmd.Parameters.AddWithValue("@i", link.Id);
                    cmd.Parameters.AddWithValue("@c", kanon);
                    var o = cmd.ExecuteScalar();
                    if (o != null && o != DBNull.Value) mevcutKod = o.ToString();
                }
                if (mevcutKod != null)
                {
                    using (var te = conn.BeginTransaction())
                    {
                        // A duplicate link is closed with an empty product code and status
                        // 'Tekrar'. It stays out of the queue until it is reported again through
                        // LinkHazirla.
                        LinkTamam(conn, te, link.Id, "", "Tekrar", "Aynı ürün başka linkle zaten ekli (" + mevcutKod + "); bu link taranmıyor.", kanon);
                        te.Commit();
                    }
                    sonuc.Durum = "Tekrar";
                    sonuc.Mesaj = "aynı ürün zaten var (" + mevcutKod + ")";
                    return sonuc;
                }

                // The code is derived from the canonical key, so two links to the same page
                // produce the same fallback code.
                var kod = UrunKoduUret(conn, link.KaynakAdi, kanon, v.Sku);
                // The barcode is kept only when it is 8 to 14 digits. Anything else is stored as
                // empty.
                var gtin = Regex.IsMatch(v.Gtin ?? "", @"^\d{8,14}$") ? v.Gtin : "";

                var urun = new ManuelUrunServisi.ManuelUrun
                {
                    UrunKodu = kod,
                    UrunAdi = v.Ad.Length > 250 ? v.Ad.Substring(0, 250) : v.Ad,
                    Marka = v.Marka ?? "",
                    KategoriYolu = !string.IsNullOrWhiteSpace(v.Kategori) ? v.Kategori : (link.KategoriIpucu ?? ""),
                    Fiyat = tlFiyat.Value,
                    PiyasaFiyati = tlFiyat.Value,
                    Stok = Math.Max(0, stok ?? ayar.VarsayilanStok),
                    KdvOrani = string.IsNullOrWhiteSpace(ayar.KdvOrani) ? "20" : ayar.KdvOrani,
                    Barkod = gtin,
                    Desi = "1",
                    Aciklama = v.Aciklama ?? ""
                };
                // At most 10 images are copied.
                for (int i = 0; i < 10 && i < v.Resimler.Count; i++) urun.Resimler[i] = v.Resimler[i];

                // Any validation message turns the link into 'Eksik' and nothing is saved.
                var dogrulama = ManuelUrunServisi.Dogrula(urun);
                if (dogrulama.Count > 0)
                {
                    LinkHata(link.Id, "Eksik", string.Join(" ", dogrulama));
                    sonuc.Durum = "Eksik";
                    sonuc.Mesaj = string.Join(" ", dogrulama);
                    return sonuc;
                }

                string mesaj = "fiyat " + urun.Fiyat.ToString("0.00", Inv) + " / stok " + urun.Stok + (string.IsNullOrEmpty(v.StokKaynagi) ? "" : " (" + v.StokKaynagi + ")") + " / " + v.Resimler.Count + " resim";
                // The callback receives the connection and transaction that Kaydet supplies, so
                // the link row is marked 'Eklendi' through the same transaction as the product
                // write.
                ManuelUrunServisi.Kaydet(link.KaynakAdi, urun, false, (c, t) => LinkTamam(c, t, link.Id, kod, "Eklendi", mesaj, kanon));
                // The caller's WebBotLink now carries the new code, so later calls with the same
                // object take the refresh path.
                link.UrunKodu = kod;
                sonuc.Durum = "Eklendi";
                sonuc.Mesaj = mesaj;
                sonuc.YeniUrun = true;
                return sonuc;
            }
        }

        // --- izle sekmesi ---

        public static List<WebBotKaynakOzeti> Ozetler()
        {
            // Builds one summary per bot supplier, in name order, for the monitoring tab.
            var liste = new List<WebBotKaynakOzeti>();
            using (var conn = Ac())
            using (var cmd = new SQLiteCommand(@"
SELECT w.kaynak_adi, w.aktif, w.ayar_json, IFNULL(w.son_liste_tarihi, ''), IFNULL(w.durum, ''),
  (SELECT COUNT(*) FROM web_bot_linkleri l WHERE l.kaynak_adi = w.kaynak_adi AND IFNULL(l.durum,'') NOT IN ('Silindi', 'Tekrar', 'Liste')),
  (SELECT COUNT(*) FROM urun_tablosu u WHERE u.kaynak_adi = w.kaynak_adi),
  (SELECT COUNT(*) FROM web_bot_linkleri l WHERE l.kaynak_adi = w.kaynak_adi AND l.ardisik_hata > 0 AND IFNULL(l.urun_kodu, '') <> '' AND IFNULL(l.durum,'') NOT IN ('Silindi', 'Tekrar', 'Liste')),
  (SELECT COUNT(*) FROM web_bot_linkleri l WHERE l.kaynak_adi = w.kaynak_adi AND l.son_tarama IS NULL),
  (SELECT MAX(son_tarama) FROM web_bot_linkleri l WHERE l.kaynak_adi = w.kaynak_adi)
FROM web_bot_kaynaklari w ORDER BY w.kaynak_adi;", conn))
            using (var r = cmd.ExecuteReader())
            {
                // LinkSayisi and HataSayisi leave out 'Silindi', 'Tekrar' and 'Liste' links.
                // Bekleyen counts every link that has never been scanned or was reset, whatever
                // its status.
                while (r.Read())
                {
                    string site = "";
                    // The site host comes from the first list page, or from the sample product
                    // link. Unreadable settings leave it empty.
                    try
                    {
                        var a = JsonConvert.DeserializeObject<WebBotAyar>(Convert.ToString(r.GetValue(2)));
                        site = new Uri(a.ListeSayfalari.FirstOrDefault() ?? a.OrnekUrunLinki).Host;
                    }
                    catch { }
                    liste.Add(new WebBotKaynakOzeti
                    {
                        KaynakAdi = Convert.ToString(r.GetValue(0)),
                        Aktif = Convert.ToInt64(r.GetValue(1)) != 0,
                        Site = site,
                        SonListe = Convert.ToString(r.GetValue(3)),
                        Durum = Convert.ToString(r.GetValue(4)),
                        LinkSayisi = Convert.ToInt32(r.GetValue(5)),
                        UrunSayisi = Convert.ToInt32(r.GetValue(6)),
                        HataSayisi = Convert.ToInt32(r.GetValue(7)),
                        Bekleyen = Convert.ToInt32(r.GetValue(8)),
                        SonTarama = r.IsDBNull(9) ? "" : Convert.ToString(r.GetValue(9))
                    });
                }
            }
            return liste;
        }

        /// <summary>İzle sekmesindeki tablo — taranmış/işlenmiş her link ve son durumu.</summary>
        public static System.Data.DataTable Linkler(string kaynakAdi)
        {
            // Every column is typed as string. Database NULLs are left unset in the row.
            var t = new System.Data.DataTable();
            using (var conn = Ac())
            using (var cmd = new SQLiteCommand(@"
SELECT l.durum AS ""Durum"", l.link AS ""Link"", l.urun_kodu AS ""Ürün Kodu"", u.urun_adi AS ""Ürün Adı"",
       u.fiyat AS ""Fiyat"", u.stok AS ""Stok"", l.son_tarama AS ""Son Tarama"", l.mesaj AS ""Mesaj""
FROM web_bot_linkleri l
LEFT JOIN urun_tablosu u ON u.kaynak_adi = l.kaynak_adi AND u.urun_kodu = l.urun_kodu
WHERE l.kaynak_adi = @a AND (IFNULL(l.urun_kodu, '') <> '' OR IFNULL(l.durum, '') NOT IN ('Bekliyor', 'Liste'))
ORDER BY l.id DESC;", conn))
            {
                cmd.Parameters.AddWithValue("@a", kaynakAdi);
                using (var r = cmd.ExecuteReader())
                {
                    // Column headers come from the SQL aliases. Only links that have a product
                    // code, or a status other than 'Bekliyor' or 'Liste', are listed, newest
                    // first.
                    for (int i = 0; i < r.FieldCount; i++) t.Columns.Add(r.GetName(i), typeof(string));
                    while (r.Read())
                    {
                        var row = t.NewRow();
                        for (int i = 0; i < r.FieldCount; i++)
                            if (!r.IsDBNull(i)) row[i] = Convert.ToString(r.GetValue(i), Inv);
                        t.Rows.Add(row);
                    }
                }
            }
            return t;
        }
    }
}
