/*
 * Converts product prices into lira using the central bank's daily selling rates and keeps the
 * last good rates in a local SQLite file. CevirAsync maps each product's currency value to a code
 * through a JSON mapping, calls GetirAsync only when some code is not TL, and multiplies the
 * prices by the rate. GetirAsync runs under one semaphore: it reads the stored rates, downloads
 * and parses the XML bulletin with Coz when needed, then stores them with Yaz or records the
 * failure with HataYaz. Two tables hold the rate rows and a single status row with id 1, whose
 * consecutive failure count drives the stale-rate warning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Opencart_Pazaryeri_Entegrasyonu;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Türkiye Cumhuriyet Merkez Bankası günlük kur çekicisi.
    ///
    /// Günlük bültenlere tek adresten erişilir:
    /// &lt;a href="https://www.tcmb.gov.tr/kurlar/today.xml"&gt;
    ///   https://www.tcmb.gov.tr/kurlar/today.xml
    /// &lt;/a&gt;
    /// Bülten alınamazsa en son başarıyla alınan kurlar yerelde tutulduğu için
    /// onlar kullanılır ve hata sayacı artar.
    /// </summary>
    internal static class DovizKuruServisi
    {
        /// <summary>Eşleştirme anahtarı: döviz alanı seçilmemişse bütün ürünler için kullanılır.</summary>
        public const string TumUrunler = "*";

        /// <summary>Eşleşme değeri: bu alan çevrilmez, olduğu gibi Pazaryerine yollanır.</summary>
        public const string Tl = "TL";

        /// <summary>
        /// Read only by GetirAsync; the response body goes to Coz unchanged.
        /// </summary>
        private const string Adres = "https://www.tcmb.gov.tr/kurlar/today.xml";
        /// <summary>
        /// The file name is relative, so it resolves against the process working directory. Every
        /// helper opens its own short-lived connection with this string.
        /// </summary>
        private const string Baglanti = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

        /// <summary>Bu kadar art arda başarısızlıktan sonra taşımada uyarı gösterilir.</summary>
        private const int UyariEsigi = 3;

        /// <summary>Eşleştirme listesinde gösterilen TCMB kurları (başka kur da yazılır).</summary>
        public static readonly string[][] BilinenDovizler = new[]
        {
            new[] { "TL", "Türk Lirası" },
            new[] { "USD", "ABD Doları" },
            new[] { "EUR", "Euro" },
            new[] { "GBP", "İngiliz Sterlini" },
            new[] { "CHF", "İsviçre Frangı" },
            new[] { "JPY", "Japon Yeni" },
            new[] { "CAD", "Kanada Doları" },
            new[] { "AUD", "Avustralya Doları" },
            new[] { "DKK", "Danimarka Kronu" },
            new[] { "SEK", "İsveç Kronu" },
            new[] { "NOK", "Norveç Kronu" },
            new[] { "SAR", "Suudi Arabistan Riyali" },
            new[] { "KWD", "Kuveyt Dinarı" },
            new[] { "AED", "BAE Dirhemi" },
            new[] { "QAR", "Katar Riyali" },
            new[] { "CNY", "Çin Yuanı" },
            new[] { "RUB", "Rus Rublesi" },
            new[] { "RON", "Rumen Leyi" },
            new[] { "AZN", "Azerbaycan Manatı" },
            new[] { "KZT", "Kazakistan Tengesi" },
            new[] { "KRW", "Güney Kore Wonu" },
            new[] { "PKR", "Pakistan Rupisi" },
        };

        /// <summary>
        /// A single-slot gate around GetirAsync. A second caller waits while the first downloads
        /// and writes, then reads what the first stored, so it does not download again on its own.
        /// </summary>
        private static readonly SemaphoreSlim Kilit = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Shared for the whole process. A slow bulletin request is cut off after 20 seconds and
        /// then handled like any other download failure.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        // ================================================================
        // Görünüm ve eşleştirme yardımcıları
        // ================================================================

        /// <summary>Eşleştirme anahtarını arayüzde gösterir.</summary>
        public static string Gosterim(string anahtar)
        {
            // "*" shows as a label because the blank-field mode stores its mapping under that key.
            if (anahtar == TumUrunler) return "(Tüm ürünler)";
            // Both null and empty keys show as "(boş)". That covers products whose currency value
            // was blank, which CevirAsync counts under "".
            return string.IsNullOrEmpty(anahtar) ? "(boş)" : anahtar;
        }

        /// <summary>
        /// Döviz değeri → döviz kodu eşleştirmesi JSON'dan okunur; geçersiz
        /// JSON'da boş sözlük döner.
        /// </summary>
        public static Dictionary<string, string> EslesmeCoz(string json)
        {
            // Lookups ignore case, so a product value "dolar" finds a mapping saved as "Dolar".
            var sonuc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(json)) return sonuc;

            try
            {
                // Invalid JSON throws here and is swallowed by the empty catch below, so the
                // caller gets an empty map and CevirAsync then returns the products untouched.
                var ham = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                if (ham != null)
                {
                    foreach (var kv in ham)
                    {
                        // Entries with a blank code are dropped and keys and values are trimmed.
                        // For example {" Dolar ":"USD ","Euro":""} becomes {"Dolar":"USD"}. Keys
                        // that become equal after trimming or case folding keep the last value.
                        if (!string.IsNullOrWhiteSpace(kv.Value))
                            sonuc[(kv.Key ?? "").Trim()] = kv.Value.Trim();
                    }
                }
            }
            catch { }
            return sonuc;
        }

        /// <summary>
        /// Writes single-line JSON that EslesmeCoz can read back. The case-insensitive comparer is
        /// not stored, but EslesmeCoz rebuilds it when it reads.
        /// </summary>
        public static string EslesmeYaz(Dictionary<string, string> eslesme)
        {
            return JsonConvert.SerializeObject(eslesme, Formatting.None);
        }

        // ================================================================
        // Kur indirme
        // ================================================================

        /// <summary>
        /// TCMB günlük bülteninden kurları alır. Başarılı okuma yerelde
        /// saklanır; bülten yoksa ya da alınamadıysa en son başarıyla okunan
        /// kurlar kullanılır. Hiç kur yoksa <see cref="DovizKurlari.Kurlar"/>
        /// boş gelir.
        /// </summary>
        public static async Task<DovizKurlari> GetirAsync(bool zorla = false)
        {
            // Everything up to the finally runs one caller at a time. Release sits in finally, so
            // an exception from the first local read still frees the gate before it reaches the
            // caller.
            await Kilit.WaitAsync().ConfigureAwait(false);
            try
            {
                var yerel = await Task.Run(() => Oku()).ConfigureAwait(false);
                // Stored rates are reused without a download only when there are some and
                // BugunAlindi is set. Passing zorla=true always goes to the network.
                if (!zorla && yerel.Kurlar.Count > 0 && yerel.BugunAlindi)
                    return yerel;

                byte[] veri;
                try
                {
                    // A network error, malformed XML in Coz, an empty result or a failing Yaz all
                    // land in the catch below.
                    veri = await Http.GetByteArrayAsync(Adres).ConfigureAwait(false);
                    var taze = Coz(veri);
                    // Treating an empty bulletin as a failure keeps Yaz from wiping the stored
                    // rows with an empty set.
                    if (taze.Kurlar.Count == 0)
                        throw new InvalidOperationException("TCMB yanıtında kur bulunamadı.");

                    await Task.Run(() => Yaz(taze)).ConfigureAwait(false);
                    return taze;
                }
                catch (Exception ex)
                {
                    // Only the message is recorded and the failure count goes up. The local data
                    // is then read again and returned, which may be an empty set if nothing was
                    // ever stored.
                    await Task.Run(() => HataYaz(ex.Message)).ConfigureAwait(false);
                    // İndirilemedi: bilinen son kurlar; hiç yoksa boş bilgi.
                    return await Task.Run(() => Oku()).ConfigureAwait(false);
                }
            }
            finally
            {
                Kilit.Release();
            }
        }

        // ================================================================
        // Aktarım anında taşıma
        // ================================================================

        /// <summary>
        /// Ürüne eşleşen dövizi alanlara uygular (fiyat, piyasa fiyatı, varyant
        /// fiyatı). TCMB satış kuru birim başına kur gösterir: <c>Fiyat * kur</c>,
        /// ürün diğer değerleri değişmeden Pazaryerine yollanır. Eşleşmeyen
        /// dövizli ürünler aktarıma alınmaz.
        ///
        /// Kur internetten indirilemiyorsa, dövizli bir ürüne uygulanacaksa
        /// en son başarıyla alınmış kur gerekir; kur yoksa ürünler aktarılmaz
        /// ve <see cref="DovizCevirmeSonucu.Basarili"/> false döner.
        /// </summary>
        public static async Task<DovizCevirmeSonucu> CevirAsync(List<ProductDto> urunler, string dovizAlani, string eslesmeJson)
        {
            // Products are changed in place, and this result starts out pointing at the caller's
            // own list. Any early return therefore hands back the original list unchanged.
            var sonuc = new DovizCevirmeSonucu { Urunler = urunler };
            var eslesme = EslesmeCoz(eslesmeJson);
            if (eslesme.Count == 0 || urunler == null || urunler.Count == 0)
                return sonuc;

            // A blank field name switches to one global mapping: every product is looked up under
            // "*" and its own currency value is ignored.
            bool tumUrunler = string.IsNullOrWhiteSpace(dovizAlani);

            // Önce hangi ürüne hangi dövizin uygulanacağını bul, sonra kur gerekip
            // gerekmediğini anla.
            var kodlar = new List<string>(urunler.Count);
            // Counts products per unmatched value for the warning. A product with no value counts
            // under "", which Gosterim shows as "(boş)".
            var tanimsiz = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var u in urunler)
            {
                // kodlar stays parallel to urunler by index. Each entry is a mapped code, or null
                // when the product will be left out.
                string dovizAdi = tumUrunler ? TumUrunler : (u.DovizDegeri ?? "").Trim();
                string kod;
                if (eslesme.TryGetValue(dovizAdi, out kod))
                {
                    kodlar.Add(kod);
                }
                else
                {
                    kodlar.Add(null);
                    // For example, values "Dolar", "Dolar", "Euro" and "" with mapping
                    // {"Dolar":"USD","Euro":"EUR"} give kodlar [USD, USD, EUR, null] and tanimsiz
                    // {"":1}.
                    int o;
                    tanimsiz[dovizAdi] = tanimsiz.TryGetValue(dovizAdi, out o) ? o + 1 : 1;
                }
            }

            // Yalnız TL'ye eşleşen ürünler kur gerektirmez.
            bool kurGerekli = kodlar.Any(k => k != null && !k.Equals(Tl, StringComparison.OrdinalIgnoreCase));
            // Stays null when every matched code is TL. Later steps rely on that and only index
            // the rates for non-TL codes.
            DovizKurlari kurlar = null;
            if (kurGerekli)
            {
                // May return rates from an earlier day, or none at all, when the download fails.
                kurlar = await GetirAsync().ConfigureAwait(false);

                // Lists every distinct non-TL code that has no rate. If any exist, the whole
                // transfer stops before a single price is changed.
                var kurYoq = kodlar
                    .Where(k => k != null && !k.Equals(Tl, StringComparison.OrdinalIgnoreCase) && !kurlar.Kurlar.ContainsKey(k))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (kurYoq.Count > 0)
                {
                    sonuc.Basarili = false;
                    sonuc.Durum = "Döviz kuru alınamadı (" + string.Join(", ", kurYoq) + ")";
                    sonuc.Gunluk.Add("[DÖVİZ] Kur yok: " + string.Join(", ", kurYoq) + " — aktarım yapılmadı.");
                    return sonuc;
                }
            }

            var cevrilmis = new List<ProductDto>(urunler.Count);
            var kod2Adet = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < urunler.Count; i++)
            {
                var kod = kodlar[i];
                // Products with no mapping are dropped from the output list and not converted.
                if (kod == null)
                    continue;

                var u = urunler[i];
                // TL products are passed on without any multiplication.
                if (!kod.Equals(Tl, StringComparison.OrdinalIgnoreCase))
                {
                    // Reached only for non-TL codes, and the rate check above has already
                    // confirmed each one, so this index lookup cannot miss.
                    decimal kur = kurlar.Kurlar[kod].BirimKur;
                    u.Fiyat = Carp(u.Fiyat, kur);
                    u.PiyasaFiyati = Carp(u.PiyasaFiyati, kur);
                    // Variant prices get the same rate as the parent product. A null variant list
                    // is simply skipped.
                    if (u.Varyants != null)
                    {
                        foreach (var v in u.Varyants)
                            v.VaryantFiyat = Carp(v.VaryantFiyat, kur);
                    }
                }

                int n;
                // Per-code counts are kept only for the log. Because lookups ignore case, "usd"
                // and "USD" from different mapping entries are counted under whichever spelling
                // appeared first.
                kod2Adet[kod] = kod2Adet.TryGetValue(kod, out n) ? n + 1 : 1;
                cevrilmis.Add(u);
            }

            foreach (var kv in kod2Adet)
            {
                // A non-TL key here means kurlar was loaded, so indexing it is safe.
                string bilgi = kv.Key.Equals(Tl, StringComparison.OrdinalIgnoreCase)
                    ? "çevrilmedi"
                    : "× " + kurlar.Kurlar[kv.Key].BirimKur.ToString("0.####", CultureInfo.GetCultureInfo("tr-TR"));
                sonuc.Gunluk.Add("[DÖVİZ] " + kv.Key + ": " + kv.Value + " ürün " + bilgi);
            }

            // The bulletin date is logged only when rates were fetched, that is, when at least one
            // product needed conversion.
            if (kurlar != null)
                sonuc.Gunluk.Add("[DÖVİZ] Kur: TCMB döviz satış " + kurlar.TcmbTarihi);

            var uyarilar = new List<string>();

            // Unmatched products give a warning but do not fail the run when other products were
            // converted.
            if (tanimsiz.Count > 0)
            {
                string uyari = "Tanımsız döviz: " + string.Join(", ",
                    tanimsiz.Select(t => Gosterim(t.Key) + " (" + t.Value + " ürün)"));
                uyarilar.Add(uyari);
                sonuc.Gunluk.Add("[DÖVİZ] " + uyari + " — bu ürünler aktarılmadı.");
            }

            // When nothing matched, the run fails. The status shows the first warning if there is
            // one, otherwise "Döviz eşleşmesi yok".
            if (cevrilmis.Count == 0)
            {
                sonuc.Basarili = false;
                sonuc.Durum = uyarilar.Count > 0 ? uyarilar[0] : "Döviz eşleşmesi yok";
                return sonuc;
            }

            // After three or more consecutive download failures (UyariEsigi), the run still goes
            // ahead with the stored rate but reports it as stale.
            if (kurlar != null && kurlar.ArdisikHata >= UyariEsigi)
            {
                uyarilar.Add("Döviz kuru alınamadı (son kur " + kurlar.TcmbTarihi + ")");
                sonuc.Gunluk.Add("[DÖVİZ] TCMB'ye " + kurlar.ArdisikHata + " kez ulaşılamadı; son kur kullanıldı.");
            }

            sonuc.Urunler = cevrilmis;
            // Several warnings are joined with " | ". Durum is null when there is nothing to
            // report.
            sonuc.Durum = uyarilar.Count > 0 ? string.Join(" | ", uyarilar) : null;
            return sonuc;
        }

        /// <summary>Tutarı çarpar; noktadan sonra 2 basamağa yuvarlar.</summary>
        private static string Carp(string deger, decimal carpan)
        {
            // Blank and unparsable amounts come back unchanged, so a bad price is passed on as it
            // is rather than stopping the run.
            if (string.IsNullOrWhiteSpace(deger)) return deger;
            decimal tutar;
            if (!decimal.TryParse(deger, NumberStyles.Number, CultureInfo.InvariantCulture, out tutar))
                return deger;

            // For example "19.99" × 32.1234 = 642.146766, which rounds to "642.15". The output
            // always uses a dot and two decimals.
            return Math.Round(tutar * carpan, 2, MidpointRounding.AwayFromZero).ToString("F2", CultureInfo.InvariantCulture);
        }

        // ================================================================
        // TCMB XML
        // ================================================================

        /// <summary>
        /// TCMB günlük kur zarfını çözer. Satış kolonlarından <c>ForexSelling</c>
        /// okunur; <c>BanknoteSelling</c> (efektif satış) kullanılmaz.
        /// <c>Unit</c> alanı birim adedidir.
        /// Geçerli kodu ya da satış fiyatı olmayan satırlar atlanır.
        /// </summary>
        private static DovizKurlari Coz(byte[] veri)
        {
            // Malformed XML throws from Load, and GetirAsync counts it as a failed download.
            var kurlar = new DovizKurlari();
            XDocument belge;
            using (var ms = new MemoryStream(veri))
                belge = XDocument.Load(ms);

            var kok = belge.Root;
            if (kok == null) return kurlar;

            // The root's Tarih attribute is kept as text only for the log and for storage.
            kurlar.TcmbTarihi = ((string)kok.Attribute("Tarih") ?? "").Trim();

            foreach (var doviz in kok.Elements("Currency"))
            {
                // Codes are upper-cased so they match BilinenDovizler and the stored keys.
                string kod = ((string)doviz.Attribute("CurrencyCode") ?? "").Trim().ToUpperInvariant();
                string satisMetin = ((string)doviz.Element("ForexSelling") ?? "").Trim();

                decimal satis;
                // Rows with no code, no selling rate, an unparsable rate or a rate of zero or less
                // are skipped, so they never reach storage.
                if (kod.Length == 0 || satisMetin.Length == 0) continue;
                if (!decimal.TryParse(satisMetin, NumberStyles.Number, CultureInfo.InvariantCulture, out satis)) continue;
                if (satis <= 0) continue;

                int birim;
                // A missing, non-numeric or non-positive Unit counts as 1.
                birim = int.TryParse((((string)doviz.Element("Unit")) ?? "").Trim(), out birim) && birim > 0 ? birim : 1;

                // The exact match against the upper-cased code gives the local name for known
                // currencies.
                string isim = BilinenDovizler.FirstOrDefault(x => x[0] == kod)?[1];
                string xmlAd = ((string)doviz.Element("Isim") ?? kod).Trim();
                // Other codes use the bulletin's Isim element, title-cased under Turkish rules so
                // that dotted and dotless i are handled correctly. When Isim is missing, the code
                // itself is used.
                if (isim == null)
                    isim = CultureInfo.GetCultureInfo("tr-TR").TextInfo.ToTitleCase(
                        xmlAd.ToLower(CultureInfo.GetCultureInfo("tr-TR")));

                // If a code appears twice in the bulletin, the later row wins.
                kurlar.Kurlar[kod] = new DovizBilgisi
                {
                    Kod = kod,
                    Isim = isim,
                    Birim = birim,
                    Satis = satis,
                };
            }

            // The local time of a successful parse is stamped here, and Yaz stores it as both the
            // fetch time and the last-success time.
            kurlar.SonBasari = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return kurlar;
        }

        /// <summary>
        /// Runs on every new connection, so reads and writes work on a fresh database file. IF NOT
        /// EXISTS makes repeated calls harmless.
        /// </summary>
        private static void TablolariHazirla(SQLiteConnection conn)
        {
            using (var cmd = new SQLiteCommand(
                "CREATE TABLE IF NOT EXISTS doviz_kurlari (kod TEXT, isim TEXT, birim INTEGER, satis TEXT, tcmb_tarihi TEXT, alinma_zamani TEXT, PRIMARY KEY(kod));" +
                "CREATE TABLE IF NOT EXISTS doviz_kuru_durum (id INTEGER, son_basari TEXT, son_deneme TEXT, ardisik_hata INTEGER, son_hata TEXT, PRIMARY KEY(id));", conn))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads with the same validation as Coz: rows with an empty code or a non-positive or
        /// unparsable rate are skipped, and a bad unit becomes 1.
        /// </summary>
        private static DovizKurlari Oku()
        {
            var kurlar = new DovizKurlari();
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                TablolariHazirla(conn);

                using (var cmd = new SQLiteCommand("SELECT kod, isim, birim, satis, tcmb_tarihi FROM doviz_kurlari", conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string kod = r["kod"]?.ToString() ?? "";
                        decimal satis;
                        if (kod.Length > 0 && decimal.TryParse(r["satis"]?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out satis) && satis > 0)
                        {
                            int birim;
                            birim = int.TryParse(r["birim"]?.ToString(), out birim) && birim > 0 ? birim : 1;
                            kurlar.Kurlar[kod] = new DovizBilgisi { Kod = kod, Isim = r["isim"]?.ToString() ?? kod, Birim = birim, Satis = satis };
                            // TcmbTarihi is taken from the last valid row. Yaz writes the same
                            // date into every row, so any row gives the same value.
                            kurlar.TcmbTarihi = r["tcmb_tarihi"]?.ToString() ?? "";
                        }
                    }
                }

                // The status row is optional. Without it, SonBasari and ArdisikHata keep their
                // defaults.
                using (var cmd = new SQLiteCommand("SELECT son_basari, ardisik_hata FROM doviz_kuru_durum WHERE id = 1", conn))
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        kurlar.SonBasari = r["son_basari"]?.ToString() ?? "";
                        int n;
                        kurlar.ArdisikHata = int.TryParse(r["ardisik_hata"]?.ToString(), out n) ? n : 0;
                    }
                }
            }
            return kurlar;
        }

        /// <summary>
        /// Replaces the whole rate set in one transaction. If any insert throws, the transaction is
        /// disposed without Commit and the old rows stay as they were.
        /// </summary>
        private static void Yaz(DovizKurlari kurlar)
        {
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                TablolariHazirla(conn);

                using (var tr = conn.BeginTransaction())
                {
                    using (var cmd = new SQLiteCommand("DELETE FROM doviz_kurlari", conn, tr))
                        cmd.ExecuteNonQuery();

                    foreach (var b in kurlar.Kurlar.Values)
                    {
                        using (var cmd = new SQLiteCommand(
                            "INSERT INTO doviz_kurlari (kod, isim, birim, satis, tcmb_tarihi, alinma_zamani) VALUES (@kod, @isim, @birim, @satis, @tarih, @zaman)", conn, tr))
                        {
                            cmd.Parameters.AddWithValue("@kod", b.Kod);
                            cmd.Parameters.AddWithValue("@isim", b.Isim);
                            cmd.Parameters.AddWithValue("@birim", b.Birim);
                            cmd.Parameters.AddWithValue("@satis", b.Satis.ToString(CultureInfo.InvariantCulture));
                            cmd.Parameters.AddWithValue("@tarih", kurlar.TcmbTarihi);
                            cmd.Parameters.AddWithValue("@zaman", kurlar.SonBasari);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // A success resets the failure count to 0 and clears the last error, which
                    // also ends the stale-rate warning in CevirAsync.
                    using (var cmd = new SQLiteCommand(
                        "INSERT OR REPLACE INTO doviz_kuru_durum (id, son_basari, son_deneme, ardisik_hata, son_hata) VALUES (1, @zaman, @zaman, 0, NULL)", conn, tr))
                    {
                        cmd.Parameters.AddWithValue("@zaman", kurlar.SonBasari);
                        cmd.ExecuteNonQuery();
                    }

                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Raises the failure count by one. For example a stored count of 2 becomes 3, which
        /// reaches UyariEsigi.
        /// </summary>
        private static void HataYaz(string mesaj)
        {
            try
            {
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    TablolariHazirla(conn);

                    // INSERT OR IGNORE creates the status row when it is missing, so the UPDATE
                    // always has a row to change.
                    using (var cmd = new SQLiteCommand(
                        "INSERT OR IGNORE INTO doviz_kuru_durum (id, ardisik_hata) VALUES (1, 0);" +
                        "UPDATE doviz_kuru_durum SET ardisik_hata = IFNULL(ardisik_hata, 0) + 1, son_deneme = @zaman, son_hata = @mesaj WHERE id = 1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@zaman", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@mesaj", mesaj ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Plain record of auto-properties with no validation. Dates and Durum are held as strings, Id
    /// is the only numeric field, and LinkDegisti is the only flag.
    /// </summary>
    internal sealed class XmlKurulumTalebi
    {
        public long Id { get; set; }
        public string Email { get; set; }
        public string KaynakAdi { get; set; }
        public string KaynakLinki { get; set; }
        public string FiyatAlani { get; set; }
        public string KdvDahil { get; set; }
        public string Telefon { get; set; }
        public string MusteriNotu { get; set; }
        public string Durum { get; set; }
        public string YeniLink { get; set; }
        public string Not { get; set; }
        public bool LinkDegisti { get; set; }
        public string Olusturma { get; set; }
        public string Guncelleme { get; set; }
    }

    /// <summary>
    /// Plain result holder of three auto-properties with no behaviour of its own.
    /// </summary>
    internal sealed class XmlKurulumSonucu
    {
        public string KaynakAdi { get; set; }
        public string Not { get; set; }
        public bool LinkDegisti { get; set; }
    }
}
