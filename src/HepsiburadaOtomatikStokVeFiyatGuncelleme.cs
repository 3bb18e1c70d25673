/*
 * Pushes stock and price updates from local SQLite tables to Hepsiburada listings, one store at a
 * time and one supplier at a time. ProcessUpdatesAsync reads the non-expired store list. Each
 * store is first checked with a one-item catalog request, then its selected suppliers are read,
 * and for each supplier a stock pass and then a price pass run against one shared catalog context.
 * Each pass loads pending rows from guncelleme_yap, maps every code to the merchantSku sent to
 * Hepsiburada, resolves the code to catalog candidates, and applies blacklist, critical-stock and
 * profit-margin rules. The result is uploaded in batches of 3000, and every log line goes through
 * AppendTextSafe, so OutputRichTextBox must be set before the first call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Holds one store manager and one log target; every pass opens its own database connections
    /// and keeps no other state between runs.
    /// </summary>
    internal class HepsiburadaOtomatikStokVeFiyatGuncelleme
    {
        /// <summary>
        /// Source of the store list JSON; it must carry a "success" flag and a "magazalar" array
        /// whose entries have magaza_adi, magaza_id and servis_anahtari.
        /// </summary>
        private readonly HepsiburadaMagazaManager _magazaManager;
        /// <summary>
        /// AppendTextSafe dereferences this on every message, so it has to be assigned before
        /// ProcessUpdatesAsync runs.
        /// </summary>
        public RichTextBox OutputRichTextBox { get; set; }

        public HepsiburadaOtomatikStokVeFiyatGuncelleme(HepsiburadaMagazaManager magazaManager)
        {
            _magazaManager = magazaManager;
        }

        /// <summary>
        /// Runs one whole update cycle across all stores; when the fetch reports no success, or the
        /// store array is missing or empty, it returns after logging only.
        /// </summary>
        public async Task ProcessUpdatesAsync()
        {
            var fullJson = await _magazaManager.FetchNonExpiredHepsiburadaMagazaDetailsAsync().ConfigureAwait(false);
            // The summary is logged before parsing, so even a failed fetch leaves a masked trace
            // of what came back.
            AppendTextSafe(GunlukMaskesi.MagazaListesiOzeti("Hepsiburada", fullJson) + "\n");
            var jsonObj = JObject.Parse(fullJson);
            // A missing "success" field counts as failure.
            var success = jsonObj["success"]?.Value<bool>() ?? false;
            if (!success)
            {
                AppendTextSafe("Mağaza listesi çekilemedi.\n");
                return;
            }
            // The cast requires "magazalar" to be an array when present; each element is later
            // cast to JObject, so every entry must be an object.
            var stores = (JArray)jsonObj["magazalar"];
            if (stores == null || stores.Count == 0) return;

            // With a count of one, the loop waits here before starting each store, and the running
            // task releases the slot in finally. Stores therefore run strictly one after another
            // even though each is launched with Task.Run, and a failing store still frees the next
            // one.
            using (var semaphore = new SemaphoreSlim(1, 1))
            {
                var tasks = new List<Task>();
                foreach (JObject m in stores)
                {
                    var storeObj = m;
                    await semaphore.WaitAsync().ConfigureAwait(false);
                    var task = Task.Run(async () =>
                    {
                        try { await ProcessSingleStoreAsync(storeObj).ConfigureAwait(false); }
                        finally { semaphore.Release(); }
                    });
                    tasks.Add(task);
                }
                // An exception from any store surfaces here once all started tasks have finished.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Processes one store: a credential check, then the stock and price passes for each
        /// supplier selected for the store. All of these share one HbKatalogBaglami, so catalog
        /// answers fetched during a stock pass are reused by the price pass.
        /// </summary>
        private async Task ProcessSingleStoreAsync(JObject m)
        {
            string magazaAdi = m.Value<string>("magaza_adi");
            string merchantId = m.Value<string>("magaza_id");
            string servisAnahtari = m.Value<string>("servis_anahtari");

            AppendTextSafe($"*** Hepsiburada Mağaza: {magazaAdi} (ID:{merchantId}) ***\n");

            // Erken doğrulama: geçersiz/iptal API bilgisiyle tüm katalog işlemini (yüzlerce çağrı)
            // başlatmadan mağazayı atla.
            try
            {
                using (var pingClient = new HttpClient())
                {
                    // The Basic token is base64 of "merchantId:serviceKey", both trimmed;
                    // HbKatalogBaglami builds the same form again for its own client.
                    string pToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(merchantId.Trim() + ":" + servisAnahtari.Trim()));
                    pingClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", pToken);
                    pingClient.DefaultRequestHeaders.Add("User-Agent", "normerex_dev");
                    pingClient.DefaultRequestHeaders.Add("Accept", "application/json");
                    // Only a 401 or 403 skips the store; any other status, server errors included,
                    // lets processing go on.
                    var pResp = await pingClient.GetAsync("https://mpop.hepsiburada.com/product/api/products?page=0&size=1").ConfigureAwait(false);
                    if (pResp.StatusCode == HttpStatusCode.Unauthorized || pResp.StatusCode == HttpStatusCode.Forbidden)
                    {
                        AppendTextSafe($"[HATA] Mağaza API bilgileri geçersiz veya pasif (HTTP {(int)pResp.StatusCode}). {magazaAdi} atlanıyor...\n");
                        AppendTextSafe(new string('-', 60) + "\n");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // A network failure is only logged, so an unreachable endpoint does not stop the
                // store from being processed.
                AppendTextSafe($"[UYARI] API kontrolü sırasında ağ hatası. İşleme devam ediliyor... Hata: {ex.Message}\n");
            }

            // Store key used by every settings table below: name and id in brackets, e.g. "[Shop,
            // 123]".
            string magazaForDb = $"[{magazaAdi}, {merchantId}]";
            string tedarikciList = await GetTedarikcilerListAsync(magazaForDb).ConfigureAwait(false);
            // AppendLine ends each line with the environment newline, so splitting on '\n' can
            // leave a '\r' at the end of a line; the Trim below removes it.
            string[] tedarikciler = tedarikciList.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // Disposed when the store is done, which also disposes the catalog HttpClient if one
            // was created.
            using (var katalog = new HbKatalogBaglami(merchantId, servisAnahtari))
            {
                foreach (var line in tedarikciler)
                {
                    // Only supplier lines pass this test. The placeholder text for a store without
                    // suppliers starts with "   (", so such a store processes nothing.
                    if (line.StartsWith("   - "))
                    {
                        // Drops the five-character "   - " prefix.
                        string tedarikci = line.Substring(5).Trim();
                        AppendTextSafe($"--> Tedarikçi: {tedarikci}\n");
                        // Stock runs before price for each supplier; both use the same katalog, so
                        // a SKU already resolved in the stock pass is answered from cache in the
                        // price pass.
                        await ProcessUpdateTypeForStore("Stok Güncelleme", merchantId, servisAnahtari, magazaAdi, tedarikci, katalog).ConfigureAwait(false);
                        await ProcessUpdateTypeForStore("Fiyat Güncelleme", merchantId, servisAnahtari, magazaAdi, tedarikci, katalog).ConfigureAwait(false);
                    }
                }
            }
            AppendTextSafe(new string('-', 60) + "\n");
        }

        /// <summary>
        /// Güncelleme kaydındaki koda karşılık gelen katalog adayı (ürün veya varyant satırı).
        /// Birden fazla aday dönerse doğru aday Hepsiburada grup kodu cevabına göre seçilir.
        /// </summary>
        private sealed class HbAday
        {
            /// <summary>
            /// Code of the owning product row; used for blacklist checks and as the input from
            /// which AnaKod is built.
            /// </summary>
            public string UrunKodu;
            /// <summary>
            /// True for rows from urun_varyantlari, false for plain products that have no variants.
            /// </summary>
            public bool Varyant;
            /// <summary>
            /// Holds 0 when the column could not be parsed, so StokOkundu must be checked before
            /// this is trusted.
            /// </summary>
            public int Stok;
            /// <summary>
            /// Holds 0 when parsing fails; FiyatOkundu tells whether the value is real.
            /// </summary>
            public decimal Fiyat;
            public bool StokOkundu;
            public bool FiyatOkundu;
            /// <summary>
            /// Category path and brand from urun_tablosu, used to pick profit-margin rules; for
            /// variant rows they are empty strings when the join finds no product row.
            /// </summary>
            public string KategoriYolu;
            public string Marka;
            public string AnaKod; // merchantSku olarak gönderilecek kod (sonek/önek uygulanmış)
        }

        /// <summary>
        /// Kod, tedarikçinin varyant barkodu ya da varyantsız ürün kodu olarak eşleşen
        /// tüm satırlarıyla aday listesi olarak döndürülür.
        /// </summary>
        private static List<HbAday> AdaylariOku(string connStr, string tedarikci, string kod)
        {
            // Both queries can add rows. A code can match variant rows of several products, and
            // that is the case AdaySecAsync later resolves.
            var adaylar = new List<HbAday>();
            CultureInfo _ci = CultureInfo.InvariantCulture;
            using (var conn = new SQLiteConnection(connStr))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(@"
SELECT uv.urun_kodu, uv.varyant_stok, uv.varyant_fiyat, ut.kategori_yolu, ut.marka
FROM urun_varyantlari uv
LEFT JOIN urun_tablosu ut ON ut.urun_kodu = uv.urun_kodu AND ut.kaynak_adi = uv.kaynak_adi
WHERE uv.kaynak_adi = @t AND uv.varyant_barkod = @k;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    cmd.Parameters.AddWithValue("@k", kod ?? "");
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // NumberStyles.Any with the invariant culture reads a comma as a
                            // thousands separator, so "12,50" parses as 1250 while "12.50" parses
                            // as 12.5.
                            bool stokOk = int.TryParse(dr["varyant_stok"]?.ToString()?.Trim(), NumberStyles.Any, _ci, out int stok);
                            bool fiyatOk = decimal.TryParse(dr["varyant_fiyat"]?.ToString()?.Trim(), NumberStyles.Any, _ci, out decimal fiyat);
                            adaylar.Add(new HbAday
                            {
                                UrunKodu = dr["urun_kodu"]?.ToString()?.Trim() ?? "",
                                Varyant = true,
                                Stok = stok,
                                Fiyat = fiyat,
                                StokOkundu = stokOk,
                                FiyatOkundu = fiyatOk,
                                KategoriYolu = dr["kategori_yolu"]?.ToString()?.Trim() ?? "",
                                Marka = dr["marka"]?.ToString()?.Trim() ?? ""
                            });
                        }
                    }
                }
                // A plain product row is added only when the product has no variant rows at all,
                // so a product code that owns variants never becomes a candidate; only its variant
                // barcodes do.
                using (var cmd = new SQLiteCommand(@"
SELECT ut.urun_kodu, ut.stok, ut.fiyat, ut.kategori_yolu, ut.marka
FROM urun_tablosu ut
WHERE ut.kaynak_adi = @t AND ut.urun_kodu = @k
  AND NOT EXISTS (SELECT 1 FROM urun_varyantlari v2 WHERE v2.kaynak_adi = ut.kaynak_adi AND v2.urun_kodu = ut.urun_kodu);", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    cmd.Parameters.AddWithValue("@k", kod ?? "");
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            bool stokOk = int.TryParse(dr["stok"]?.ToString()?.Trim(), NumberStyles.Any, _ci, out int stok);
                            bool fiyatOk = decimal.TryParse(dr["fiyat"]?.ToString()?.Trim(), NumberStyles.Any, _ci, out decimal fiyat);
                            adaylar.Add(new HbAday
                            {
                                UrunKodu = dr["urun_kodu"]?.ToString()?.Trim() ?? "",
                                Varyant = false,
                                Stok = stok,
                                Fiyat = fiyat,
                                StokOkundu = stokOk,
                                FiyatOkundu = fiyatOk,
                                KategoriYolu = dr["kategori_yolu"]?.ToString()?.Trim() ?? "",
                                Marka = dr["marka"]?.ToString()?.Trim() ?? ""
                            });
                        }
                    }
                }
            }
            // Empty when nothing matches; the callers then keep the value from the update record.
            return adaylar;
        }

        // kod_degistir_ayarlari'ndaki ön/arka ek ve rastgele kod ayarı.
        private sealed class HbKodAyari
        {
            /// <summary>
            /// Any non-blank value here makes a stored replacement code take priority over prefix
            /// and suffix.
            /// </summary>
            public string RastgeleTip;
            public string OnKod = "";
            public string ArkaKod = "";
        }

        /// <summary>
        /// Reads the first kod_degistir_ayarlari row for the store and supplier. With no row, the
        /// result has empty prefix and suffix and a null random type, which leaves codes unchanged.
        /// </summary>
        private static HbKodAyari KodAyariOku(string magaza, string tedarikci)
        {
            var a = new HbKodAyari();
            const string dbFile = "opencartdb.sqlite";
            // BusyTimeout is in milliseconds, so a locked database is waited on for up to 15 s
            // before the call fails.
            string connStr = $"Data Source={dbFile};Version=3;Journal Mode=WAL;BusyTimeout=15000";
            using (var conn = new SQLiteConnection(connStr))
            {
                conn.Open();
                const string sql = @"
SELECT on_kod, arka_kod, rastgele_barkod_tipi FROM kod_degistir_ayarlari
WHERE platform = 'Hepsiburada' AND magaza = @mag AND tedarikci = @ted LIMIT 1;";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@mag", magaza);
                    cmd.Parameters.AddWithValue("@ted", tedarikci);
                    using (var dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            a.OnKod = dr["on_kod"]?.ToString()?.Trim() ?? "";
                            a.ArkaKod = dr["arka_kod"]?.ToString()?.Trim() ?? "";
                            a.RastgeleTip = dr["rastgele_barkod_tipi"]?.ToString();
                        }
                    }
                }
            }
            return a;
        }

        /// <summary>
        /// Turns a product code into merchantSku form, following the same rules as KoduDonustur in
        /// GetBarcodeForJsonAsync but without looking at the variant-barcode setting. With prefix
        /// "AB" and suffix "X", code "123" becomes "AB123X".
        /// </summary>
        private static string TekilKod(HbKodAyari a, string magaza, string tedarikci, string kod)
        {
            if (!string.IsNullOrWhiteSpace(a.RastgeleTip))
            {
                const string dbFile = "hepsiburada.sqlite";
                // Replacement codes live in hepsiburada.sqlite, not in opencartdb.sqlite.
                string connStr = $"Data Source={dbFile};Version=3;Journal Mode=WAL;BusyTimeout=60000;";
                using (var conn = new SQLiteConnection(connStr))
                {
                    conn.Open();
                    const string sql = @"
SELECT yeni_urun_kodu FROM yeni_urun_kodlari
WHERE platform = 'Hepsiburada' AND magaza = @mag AND tedarikci = @ted AND urun_kodu = @old LIMIT 1;";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@mag", magaza);
                        cmd.Parameters.AddWithValue("@ted", tedarikci);
                        cmd.Parameters.AddWithValue("@old", kod);
                        string yeni = cmd.ExecuteScalar()?.ToString()?.Trim();
                        // With random codes on but no stored replacement, the original code is
                        // returned without prefix or suffix.
                        return string.IsNullOrWhiteSpace(yeni) ? kod : yeni;
                    }
                }
            }
            // Either part alone is enough; a blank part contributes an empty string.
            if (!string.IsNullOrWhiteSpace(a.OnKod) || !string.IsNullOrWhiteSpace(a.ArkaKod))
            {
                return a.OnKod + kod + a.ArkaKod;
            }
            return kod;
        }

        // ── Grup kodu önbelleği (mağaza işlemi boyunca yaşayan HbKatalogBaglami) ──
        // Aynı SKU için başarılı katalog cevabı tekrar sorulmadan önbellekten döner.
        private sealed class HbKatalogBaglami : IDisposable
        {
            /// <summary>
            /// Credentials are kept so that the HttpClient can be created on the first real
            /// request.
            /// </summary>
            public HbKatalogBaglami(string merchantId, string anahtar)
            {
                _merchantId = merchantId;
                _anahtar = anahtar;
            }

            private readonly string _merchantId;
            private readonly string _anahtar;
            private HttpClient _http;
            /// <summary>
            /// Successful catalog answers per SKU, keyed with
            /// HepsiburadaGrupKodu.SkuKarsilastirici, the same comparer the upload dictionaries
            /// use.
            /// </summary>
            private readonly Dictionary<string, HepsiburadaGrupKodu.Sonuc> _onbellek = new Dictionary<string, HepsiburadaGrupKodu.Sonuc>(HepsiburadaGrupKodu.SkuKarsilastirici);
            /// <summary>
            /// Counts the requests that reached the network; it is used only to skip the pause
            /// before the first one.
            /// </summary>
            private int _sorulan;
            /// <summary>
            /// Failures in a row; any successful read resets it to 0.
            /// </summary>
            private int _ardArdaHata;

            /// <summary>
            /// Answers a SKU from cache, from the breaker, or with a paced live request. The cache
            /// and counters are plain fields, and the passes call this one record at a time.
            /// </summary>
            public async Task<HepsiburadaGrupKodu.Sonuc> SorAsync(string sku)
            {
                // A null SKU is looked up and stored under the empty string.
                if (_onbellek.TryGetValue(sku ?? "", out var onbellekte)) return onbellekte;
                // After three failed reads in a row, every further uncached SKU gets an error
                // result at once for the rest of this store, because only a success resets the
                // counter.
                if (_ardArdaHata >= 3)
                {
                    // Art arda katalog hatası — kalanlar servisi tekrar çağırmadan hata sayılır
                    return new HepsiburadaGrupKodu.Sonuc { Hata = "katalog servisi art arda cevap vermedi (sigorta)" };
                }
                if (_http == null)
                {
                    // Created lazily, so a store whose records never need a catalog lookup opens
                    // no client.
                    _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                    string token = Convert.ToBase64String(Encoding.UTF8.GetBytes((_merchantId ?? "").Trim() + ":" + (_anahtar ?? "").Trim()));
                    _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
                    _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    _http.DefaultRequestHeaders.Add("User-Agent", "normerex_dev");
                }
                // The post-increment sends the first request at once and makes every later one
                // wait 400 ms; five uncached SKUs add at least 4 × 400 ms = 1.6 s of pauses.
                if (_sorulan++ > 0) await Task.Delay(400).ConfigureAwait(false);
                var sonuc = await HepsiburadaGrupKodu.GrupKoduGetirAsync(_http, _merchantId, sku).ConfigureAwait(false);
                // Only readable answers are cached, so a failed SKU is asked again on its next use
                // unless the breaker has tripped.
                if (sonuc.Okundu)
                {
                    _ardArdaHata = 0;
                    _onbellek[sku ?? ""] = sonuc;
                }
                else
                {
                    _ardArdaHata++;
                }
                return sonuc;
            }

            /// <summary>
            /// Disposes the client only if one was created.
            /// </summary>
            public void Dispose() => _http?.Dispose();
        }

        /// <summary>
        /// Runs one pass, "Stok Güncelleme" or "Fiyat Güncelleme", for one store and supplier; any
        /// other updateType takes the price path. When the record's code resolves to a candidate,
        /// its stock or price comes from the catalog tables. The record's own value is kept only
        /// when no candidate matches, or when a single candidate's value could not be parsed.
        /// </summary>
        private async Task ProcessUpdateTypeForStore(string updateType, string merchantId, string servisAnahtari, string magazaAdi, string tedarikci, HbKatalogBaglami katalog)
        {
            AppendTextSafe($"-> {updateType} for {tedarikci}\n");
            // Rows for this field and supplier; with none, the pass returns before opening any
            // other table.
            var records = await GetUpdateRecordsAsync(updateType, tedarikci);
            if (records.Count == 0)
            {
                AppendTextSafe($"   -> {updateType}: Kayıt yok\n");
                return;
            }

            const string dbFile = "opencartdb.sqlite";
            var sqliteConnStr = $"Data Source={dbFile};Version=3;Journal Mode=WAL;BusyTimeout=15000";
            string magazaForDb = $"[{magazaAdi}, {merchantId}]";

            // Blacklisted codes for this store and supplier, compared case-insensitively. A record
            // is blocked when either its own code or its owning product code is listed.
            var yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            const string klPath = "kara_liste.sqlite";
            // The blacklist is kept in its own database file, kara_liste.sqlite.
            using (var klConn = new SQLiteConnection($"Data Source={klPath};Version=3;"))
            {
                await klConn.OpenAsync().ConfigureAwait(false);
                using (var klCmd = klConn.CreateCommand())
                {
                    klCmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = 'Hepsiburada' AND magaza = @m AND tedarikci = @t";
                    klCmd.Parameters.AddWithValue("@m", magazaForDb);
                    klCmd.Parameters.AddWithValue("@t", tedarikci);
                    using (var klRdr = await klCmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await klRdr.ReadAsync().ConfigureAwait(false))
                        {
                            var urunK = klRdr["urun_kodu"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(urunK)) yasakliKodlar.Add(urunK.Trim());
                        }
                    }
                }
            }

            // Read once per pass; AdaySecAsync uses it through the local function's capture.
            var kodAyari = KodAyariOku(magazaForDb, tedarikci);

            // Counts shared barcodes that were resolved to one owner versus those left undecided;
            // the finally block logs them even when the pass returns early.
            int ortakSecilen = 0, ortakSifir = 0;
            // Kategori/marka/fiyat birleşimi için kâr oranı sonucu önbelleği.
            var fiyatGecerliOnbellek = new Dictionary<string, bool>(StringComparer.Ordinal);
            try
            {
            if (updateType == "Stok Güncelleme")
            {
                // One entry per merchantSku, keyed with the catalog comparer; the pair's key keeps
                // the SKU text that goes into the upload.
                var skuStok = new Dictionary<string, KeyValuePair<string, int>>(HepsiburadaGrupKodu.SkuKarsilastirici);
                int kritikStok = 0;
                int fiyatsizStokSifir = 0;
                using (var conn = new SQLiteConnection(sqliteConnStr))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    // A threshold of 0, whether from no row, NULL or a non-numeric value, turns
                    // the critical-stock rule off.
                    kritikStok = await GetKritikStokMagazaTedarikciAsync(conn, "Hepsiburada", magazaForDb, tedarikci).ConfigureAwait(false);
                }
                foreach (var rec in records)
                {
                    // merchantSku — ayarlanan ön/arka ek uygulanmış kod.
                    string barcode = await GetBarcodeForJsonAsync("Hepsiburada", magazaForDb, tedarikci, rec.urun_kodu);
                    // A record whose value is not an integer is dropped from the pass entirely,
                    // even if a candidate with a readable stock exists.
                    if (int.TryParse(rec.guncellenecek_deger, NumberStyles.Any, CultureInfo.InvariantCulture, out int qty))
                    {
                        string anaUrunKodu = null;
                        HbAday secilen = null;
                        // Each record opens its own connection inside AdaylariOku.
                        var adaylar = AdaylariOku(sqliteConnStr, tedarikci, rec.urun_kodu);
                        // For a code shared by several catalog rows, the stock comes from the
                        // candidate the catalog answer picks. If none is picked, or the picked
                        // one's stock did not parse, the listing is sent with 0.
                        if (adaylar.Count >= 2)
                        {
                            var secim = await AdaySecAsync(adaylar, barcode).ConfigureAwait(false);
                            if (secim.Item1 == 1 && secim.Item2.StokOkundu)
                            {
                                ortakSecilen++;
                                qty = secim.Item2.Stok;
                                anaUrunKodu = secim.Item2.UrunKodu;
                                secilen = secim.Item2;
                            }
                            else
                            {
                                ortakSifir++;
                                qty = 0;
                            }
                        }
                        else if (adaylar.Count == 1)
                        {
                            anaUrunKodu = adaylar[0].UrunKodu;
                            secilen = adaylar[0];
                            // With a single candidate, its parsed stock replaces the record value;
                            // an unparsable stock keeps the record value.
                            if (adaylar[0].StokOkundu) qty = adaylar[0].Stok;
                        }
                        if (yasakliKodlar.Contains(rec.urun_kodu) || (!string.IsNullOrEmpty(anaUrunKodu) && yasakliKodlar.Contains(anaUrunKodu)))
                        {
                            qty = 0;
                        }
                        // Negative stock from either source is sent as 0.
                        if (qty < 0) qty = 0;
                        // Mağaza Tedarikçi kritik stok ayarı: katalogdaki stok bu eşiğin altındaysa ilan stoğu sıfırlanır.
                        if (kritikStok > 0 && qty <= kritikStok)
                        {
                            // The check is inclusive: with a threshold of 3, a stock of 3 becomes
                            // 0 and a stock of 4 is sent as 4.
                            qty = 0;
                        }
                        // Stok>0 gönderilecek ama fiyatı tanımlı değilse Hepsiburada Sıfır Fiyat reddini önlemek için
                        // bu ilanı stoksuz göndeririz.
                        bool fiyatsiz = qty > 0 && secilen != null;
                        // Only an in-stock row with a resolved candidate is checked, so records
                        // without a candidate keep their stock with no price check.
                        if (fiyatsiz) fiyatsiz = !await FiyatGecerliVarMiAsync(secilen).ConfigureAwait(false);
                        if (fiyatsiz)
                        {
                            qty = 0;
                            fiyatsizStokSifir++;
                        }
                        // When several records map to the same merchantSku the largest stock wins,
                        // so stocks of 0 and 5 give 5; the first record seen for a SKU is always
                        // stored.
                        if (!skuStok.TryGetValue(barcode ?? "", out var onceki) || qty > onceki.Value)
                        {
                            skuStok[barcode ?? ""] = new KeyValuePair<string, int>(barcode, qty);
                        }
                    } // int.TryParse qty
                }
                if (fiyatsizStokSifir > 0)
                {
                    AppendTextSafe(string.Format("   -> [HB] {0}/{1} → kâr oranı tanımlı olmayan ya da fiyatı 0 olan {2} ürünün stoğu 0 gönderilecek (fiyat gönderilmez).\n", magazaAdi, tedarikci, fiyatsizStokSifir));
                }
                // merchantSku comes from the pair's key, the barcode text as
                // GetBarcodeForJsonAsync returned it.
                var items = skuStok.Values.Select(x => (object)new { merchantSku = x.Key, stock = x.Value }).ToList();
                if (items.Count == 0)
                {
                    AppendTextSafe("   -> Stok için gönderilecek öğe yok\n");
                    return;
                }
                int batchSize = 3000;
                // Ceiling division: 6500 items give (6500 + 2999) / 3000 = 3 batches, of 3000,
                // 3000 and 500 items.
                int total = (items.Count + batchSize - 1) / batchSize;
                for (int b = 0; b < total; b++)
                {
                    var batch = items.Skip(b * batchSize).Take(batchSize).ToList();
                    string hepsiburadaJson = JsonConvert.SerializeObject(batch, Formatting.Indented);
                    // Upper-cases only the merchantSku values in the serialized JSON using Turkish
                    // casing, so "i" becomes "İ"; the \s* tolerates the space Formatting.Indented
                    // puts after the colon.
                    hepsiburadaJson = System.Text.RegularExpressions.Regex.Replace(
                        hepsiburadaJson,
                        "(?<=\"merchantSku\":\\s*\")(.*?)(?=\")",
                        m => m.Value.ToUpper(new CultureInfo("tr-TR")));
                    // Parsed back only to count the items for the error message.
                    var resultArray = JArray.Parse(hepsiburadaJson);
                    AppendTextSafe($"--- Stok Güncelleme Batch {b + 1}/{total} ---\n");

                    // The body is UTF-8 without a byte-order mark; the callback relays the upload
                    // gate's own progress messages to the log.
                    var sonuc = await HbYuklemeKapisi.GonderAsync(merchantId, servisAnahtari, "stock-uploads", new UTF8Encoding(false).GetBytes(hepsiburadaJson), m => AppendTextSafe($"   → [HB] {m}\n")).ConfigureAwait(false);
                    // Any 2xx status counts as sent and its body is logged. Otherwise the item
                    // count and error text are logged, and the loop goes on with the next batch.
                    AppendTextSafe(sonuc.Kod >= 200 && sonuc.Kod < 300
                        ? "   → [HB Stok Cevap] " + sonuc.Govde + "\n"
                        : $"   → [HB Stok HATA] {resultArray.Count} kayıt gönderilemedi: {sonuc.Hata}\n");
                    // A 20-second pause follows every batch, the last one included, so even a
                    // single-batch pass takes at least 20 s after its upload.
                    await Task.Delay(20000);
                }
                // Keeps the stock pass from falling through into the price path.
                return;
            }
            var priceItems = new List<object>();
            // Unlike the stock path, here the first record for a merchantSku wins and later
            // duplicates are dropped.
            var eklenenFiyatSkulari = new HashSet<string>(HepsiburadaGrupKodu.SkuKarsilastirici);
            int fiyatsizAtlanan = 0, karaListeAtlanan = 0;
            using (var conn = new SQLiteConnection(sqliteConnStr))
            {
                conn.Open();
                foreach (var rec in records)
                {
                    // merchantSku ANA kod (stock-uploads anahtarıyla aynı)
                    string anaUrunKodu = await GetBarcodeForJsonAsync("Hepsiburada", magazaForDb, tedarikci, rec.urun_kodu);
                    // A record whose value is not a number is skipped without being counted
                    // anywhere.
                    if (decimal.TryParse(rec.guncellenecek_deger,
                                          NumberStyles.Any,
                                          CultureInfo.InvariantCulture,
                                          out decimal basePrice))
                    {
                        string kategoriYolu = string.Empty, marka = string.Empty;
                        string eslesenUrunKodu = null;
                        bool uzakArama = false;
                        List<HbAday> adaylar = AdaylariOku(sqliteConnStr, tedarikci, rec.urun_kodu);
                        if (adaylar.Count >= 2)
                        {
                            var secim = await AdaySecAsync(adaylar, anaUrunKodu).ConfigureAwait(false);
                            // A shared barcode needs a chosen owner with a parsed price; otherwise
                            // the record is left out and counted as undecided.
                            if (secim.Item1 != 1 || !secim.Item2.FiyatOkundu)
                            {
                                // Sahibi kesinleşmeyen ortak barkod → fiyat gönderilmez, atla
                                ortakSifir++;
                                continue;
                            }
                            ortakSecilen++;
                            basePrice = secim.Item2.Fiyat;
                            kategoriYolu = secim.Item2.KategoriYolu;
                            marka = secim.Item2.Marka;
                            eslesenUrunKodu = secim.Item2.UrunKodu;
                            // Marks that category and brand already come from a candidate, so the
                            // fallback query below is skipped.
                            uzakArama = true;
                        }
                        else if (adaylar.Count == 1)
                        {
                            // A single candidate's parsed price replaces the record value, and its
                            // category and brand are always taken, even when empty.
                            if (adaylar[0].FiyatOkundu) basePrice = adaylar[0].Fiyat;
                            kategoriYolu = adaylar[0].KategoriYolu;
                            marka = adaylar[0].Marka;
                            eslesenUrunKodu = adaylar[0].UrunKodu;
                            uzakArama = true;
                        }
                        if (yasakliKodlar.Contains(rec.urun_kodu) || (!string.IsNullOrEmpty(eslesenUrunKodu) && yasakliKodlar.Contains(eslesenUrunKodu)))
                        {
                            karaListeAtlanan++;
                            continue;
                        }
                        // Checked on the final base price, after any candidate override.
                        if (basePrice <= 0m)
                        {
                            // HB 0 (veya eksi) fiyatı kabul etmez — göndermek sadece reddedilen kayıtlar üretir.
                            fiyatsizAtlanan++;
                            continue;
                        }
                        // Aday bulunamadıysa kategori/marka tedarikçi DB'sinden ürün kodu
                        // veya varyant barkodu ile doldurulur.
                        if (!uzakArama)
                        {
                            // Fallback for codes without a candidate, such as a product code that
                            // owns variant rows, which AdaylariOku excludes. It looks for category
                            // and brand by product code or by variant barcode and takes the first
                            // row returned; with no row both stay empty, so only the tip rules
                            // below can match.
                            using (var cmd = new SQLiteCommand(@"
SELECT kategori_yolu, marka
FROM urun_tablosu
WHERE kaynak_adi = @ted AND urun_kodu = @kod
UNION ALL
SELECT ut.kategori_yolu, ut.marka
FROM urun_varyantlari uv
INNER JOIN urun_tablosu ut ON uv.urun_kodu = ut.urun_kodu AND ut.kaynak_adi = @ted
WHERE uv.kaynak_adi = @ted AND uv.varyant_barkod = @kod
LIMIT 1;", conn))
                            {
                                cmd.Parameters.AddWithValue("@ted", tedarikci);
                                cmd.Parameters.AddWithValue("@kod", rec.urun_kodu);
                                using (var dr = cmd.ExecuteReader())
                                {
                                    if (dr.Read())
                                    {
                                        kategoriYolu = dr[0]?.ToString()?.Trim() ?? "";
                                        marka = dr[1]?.ToString()?.Trim() ?? "";
                                    }
                                }
                            }
                        }
                        // A second connection is opened per record for the margin lookups while
                        // the outer connection stays open.
                        using (var conn2 = new SQLiteConnection(sqliteConnStr))
                        {
                            conn2.Open();
                            // Margin rules are tried in a fixed order: category, then brand, then
                            // the ranged "Aralıklı" rule, then the flat "Sabit" rule, and the
                            // first match sets the price. FiyatGecerliVarMiAsync repeats this
                            // order for the stock pass.
                            decimal? adjusted = await GetAdjustedPriceAsync(conn2, "Hepsiburada", magazaForDb, tedarikci, "kategori", kategoriYolu, basePrice);
                            if (!adjusted.HasValue)
                                adjusted = await GetAdjustedPriceAsync(conn2, "Hepsiburada", magazaForDb, tedarikci, "marka", marka, basePrice);
                            if (!adjusted.HasValue)
                                adjusted = await GetAdjustedPriceAsync(conn2, "Hepsiburada", magazaForDb, tedarikci, "tip", "Aralıklı", basePrice);
                            if (!adjusted.HasValue)
                                adjusted = await GetAdjustedPriceAsync(conn2, "Hepsiburada", magazaForDb, tedarikci, "tip", "Sabit", basePrice);
                            if (!adjusted.HasValue)
                            {
                                // A record with no matching rule is logged by its code and
                                // skipped; it is not counted in either skip counter.
                                AppendTextSafe($"   -> {rec.urun_kodu}: kâr marjı bulunamadı, atlanıyor\n");
                                continue;
                            }
                            if (adjusted.Value <= 0m)
                            {
                                // Tanımlı artış/ek tutarının tabanla toplamı 0 ya da negatif çıkıyor (ör. artış
                                // oranı yüksek, ek tutar eksi) — yine HB'nin "Sıfır Fiyat" kuralına takılacağı için
                                // listeye hiç eklenmez; geri kalan (pozitif fiyatlı) ürünler normal gönderilir.
                                fiyatsizAtlanan++;
                                continue;
                            }
                            // HashSet.Add returns false for a SKU already queued, so only the
                            // first price per merchantSku is sent.
                            if (eklenenFiyatSkulari.Add(anaUrunKodu ?? ""))
                            {
                                // The price is sent as text with two decimals in Turkish format,
                                // so 1234.5 becomes "1234,50".
                                priceItems.Add(new
                                {
                                    merchantSku = anaUrunKodu,
                                    price = adjusted.Value.ToString("F2", CultureInfo.GetCultureInfo("tr-TR"))
                                });
                            }
                        }
                    } // if TryParse
                }
            }
            // Summarises the skipped records; margin misses were logged one by one and are not
            // included here.
            if (karaListeAtlanan + fiyatsizAtlanan > 0)
            {
                AppendTextSafe($"   -> Fiyat gönderilmedi: kara listede {karaListeAtlanan}, fiyatı 0/eksi {fiyatsizAtlanan} ürün (HB 0 fiyatı kabul etmez)\n");
            }
            if (priceItems.Count == 0)
            {
                AppendTextSafe("   -> Fiyat için gönderilecek öğe yok\n");
                return;
            }
            int pBatchSize = 3000;
            // Same ceiling division, 3000-item batches and 20-second pacing as the stock upload.
            int pTotal = (priceItems.Count + pBatchSize - 1) / pBatchSize;
            for (int pb = 0; pb < pTotal; pb++)
            {
                var pBatch = priceItems.Skip(pb * pBatchSize).Take(pBatchSize).ToList();
                string hepsiburadaPriceJson = JsonConvert.SerializeObject(pBatch, Formatting.Indented);
                // Same Turkish upper-casing of merchantSku as the stock upload, so both uploads
                // send a SKU in the same form.
                hepsiburadaPriceJson = System.Text.RegularExpressions.Regex.Replace(
                    hepsiburadaPriceJson,
                    "(?<=\"merchantSku\":\\s*\")(.*?)(?=\")",
                    m => m.Value.ToUpper(new CultureInfo("tr-TR")));
                var priceArray = JArray.Parse(hepsiburadaPriceJson);
                AppendTextSafe($"--- Fiyat Güncelleme Batch {pb + 1}/{pTotal} ---\n");
                var pSonuc = await HbYuklemeKapisi.GonderAsync(merchantId, servisAnahtari, "price-uploads", new UTF8Encoding(false).GetBytes(hepsiburadaPriceJson), m => AppendTextSafe($"   → [HB] {m}\n")).ConfigureAwait(false);
                AppendTextSafe(pSonuc.Kod >= 200 && pSonuc.Kod < 300
                    ? "   → [HB Fiyat Cevap] " + pSonuc.Govde + "\n"
                    : $"   → [HB Fiyat HATA] {priceArray.Count} kayıt gönderilemedi: {pSonuc.Hata}\n");
                await Task.Delay(20000);
            }
            } // try
            finally
            {
                // Runs on every exit from the try, including the early returns when there is
                // nothing to send.
                if (ortakSecilen + ortakSifir > 0)
                {
                    AppendTextSafe($"   -> Ortak varyant barkodu ({updateType}): {ortakSecilen} ilanın ürünü bulundu, " +
                                   $"{ortakSifir} tanesinin sahibi kesinleşmedi" + (updateType == "Stok Güncelleme" ? " (stok 0)" : " (fiyat gönderilmedi)") + "\n");
                }
            }

            // Birden fazla aday varsa katalogdaki grup kodu cevabına göre doğru adayı seçer.
            // Sonuç: 1 → seçildi, -1 → eşleşme yok, -2 → katalog okunamadı.
            async Task<Tuple<int, HbAday>> AdaySecAsync(List<HbAday> adaylar, string ilanSku)
            {
                // AnaKod is built from each candidate's product code with the store's code
                // settings, so it can be compared with the codes in the catalog answer; a
                // candidate that already has one is not recomputed. Callers treat -1 and -2 the
                // same way.
                foreach (var aday in adaylar)
                {
                    if (aday.AnaKod == null)
                    {
                        aday.AnaKod = TekilKod(kodAyari, magazaForDb, tedarikci, aday.UrunKodu);
                    }
                }
                // The catalog is asked about the listing's merchantSku, not about the candidates'
                // codes; katalog caches the answer per SKU.
                var sonuc = await katalog.SorAsync(ilanSku).ConfigureAwait(false);
                // HamOrnek carries a raw sample of the response; it is logged, cut to 600
                // characters with "..." appended, and then cleared.
                if (sonuc.HamOrnek != null)
                {
                    AppendTextSafe("   -> [HB KATALOG] İlk grup kodu cevabı (alan adları doğrulaması için): " +
                                   (sonuc.HamOrnek.Length > 600 ? sonuc.HamOrnek.Substring(0, 600) + "..." : sonuc.HamOrnek) + "\n");
                }
                sonuc.HamOrnek = null;
                if (!sonuc.Okundu)
                {
                    return Tuple.Create(-2, (HbAday)null);
                }
                // Gets three lists in the same order as adaylar: codes in merchantSku form,
                // variant flags and stocks. The returned index points back into adaylar, and a
                // negative index means no match.
                int idx = HepsiburadaGrupKodu.AdaySec(sonuc,
                    adaylar.Select(a => a.AnaKod).ToList(),
                    adaylar.Select(a => a.Varyant).ToList(),
                    adaylar.Select(a => a.Stok).ToList());
                return idx >= 0 ? Tuple.Create(1, adaylar[idx]) : Tuple.Create(-1, (HbAday)null);
            }

            async Task<bool> FiyatGecerliVarMiAsync(HbAday aday)
            {
                // Tells the stock pass whether a candidate would get a positive price: it needs a
                // parsed price above 0 and a margin rule whose result is above 0.
                if (aday == null || !aday.FiyatOkundu || aday.Fiyat <= 0m) return false;
                var anahtar = aday.KategoriYolu + "\u0001" + aday.Marka + "\u0001" + aday.Fiyat.ToString(CultureInfo.InvariantCulture);
                if (fiyatGecerliOnbellek.TryGetValue(anahtar, out bool onbellekte)) return onbellekte;
                using (var conn = new SQLiteConnection(sqliteConnStr))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    decimal? adjusted = await GetAdjustedPriceAsync(conn, "Hepsiburada", magazaForDb, tedarikci, "kategori", aday.KategoriYolu ?? "", aday.Fiyat).ConfigureAwait(false);
                    if (!adjusted.HasValue) adjusted = await GetAdjustedPriceAsync(conn, "Hepsiburada", magazaForDb, tedarikci, "marka", aday.Marka ?? "", aday.Fiyat).ConfigureAwait(false);
                    if (!adjusted.HasValue) adjusted = await GetAdjustedPriceAsync(conn, "Hepsiburada", magazaForDb, tedarikci, "tip", "Aralıklı", aday.Fiyat).ConfigureAwait(false);
                    if (!adjusted.HasValue) adjusted = await GetAdjustedPriceAsync(conn, "Hepsiburada", magazaForDb, tedarikci, "tip", "Sabit", aday.Fiyat).ConfigureAwait(false);
                    bool gecerli = adjusted.HasValue && adjusted.Value > 0m;
                    // Both true and false results are cached.
                    fiyatGecerliOnbellek[anahtar] = gecerli;
                    return gecerli;
                }
            }
        }

        /// <summary>
        /// Works out the merchantSku for an update record's code; the stock and price passes both
        /// use it, so both uploads refer to the same SKU. Unlike KodAyariOku, it also reads the
        /// varyant_barkod_degistir setting.
        /// </summary>
        private async Task<string> GetBarcodeForJsonAsync(string platform, string magaza, string tedarikci, string urunKodu)
        {
            const string dbFile = "opencartdb.sqlite";
            var sqliteConnStr = $"Data Source={dbFile};Version=3;Journal Mode=WAL;BusyTimeout=15000";
            var hbConnStr = $"Data Source=hepsiburada.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;";
            string onKod = "", arkaKod = "", rastgeleTip = null;
            bool varyantKodDegissin = false;
            using (var connA = new SQLiteConnection(sqliteConnStr))
            {
                await connA.OpenAsync();
                string qA = @"
SELECT on_kod,
       arka_kod,
       rastgele_barkod_tipi,
       varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform  = 'Hepsiburada'
  AND magaza    = @mag
  AND tedarikci = @ted
LIMIT 1";
                using (var cmdA = new SQLiteCommand(qA, connA))
                {
                    cmdA.Parameters.AddWithValue("@mag", magaza);
                    cmdA.Parameters.AddWithValue("@ted", tedarikci);
                    using (var drA = await cmdA.ExecuteReaderAsync())
                    {
                        if (await drA.ReadAsync())
                        {
                            onKod = drA["on_kod"]?.ToString()?.Trim() ?? "";
                            arkaKod = drA["arka_kod"]?.ToString()?.Trim() ?? "";
                            rastgeleTip = drA["rastgele_barkod_tipi"]?.ToString();
                            // Only the text "Evet", in any letter case, turns on rewriting of
                            // variant barcodes.
                            varyantKodDegissin = (drA["varyant_barkod_degistir"]?.ToString() ?? "").Equals("Evet", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
            }

            // True when the code is a variant barcode of this supplier.
            bool urunKodVaryant = false;
            using (var connA = new SQLiteConnection(sqliteConnStr))
            {
                await connA.OpenAsync();
                using (var cmdA = new SQLiteCommand("SELECT 1 FROM urun_varyantlari WHERE varyant_barkod = @b AND kaynak_adi = @t LIMIT 1", connA))
                {
                    cmdA.Parameters.AddWithValue("@b", urunKodu);
                    cmdA.Parameters.AddWithValue("@t", tedarikci);
                    urunKodVaryant = (await cmdA.ExecuteScalarAsync()) != null;
                }
            }
            // Varyant barkodu, varyant kodu değiştirme ayarı kapalıysa olduğu gibi gönderilir.
            if (urunKodVaryant && !varyantKodDegissin)
            {
                // A variant barcode is returned unchanged unless the setting is on; every other
                // code goes through KoduDonustur.
                return urunKodu;
            }
            // The local functions below are declared after the return, which C# allows; they
            // capture the settings read above.
            return KoduDonustur(urunKodu);

            // Looks up the stored replacement for a code in hepsiburada.sqlite and returns null
            // when none is stored, so the caller falls back to the base code.
            string YeniKodGetir(string oldCode)
            {
                using (var conn = new SQLiteConnection(hbConnStr))
                {
                    conn.Open();
                    const string sql = @"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform  = 'Hepsiburada'
  AND magaza    = @mag
  AND tedarikci = @ted
  AND urun_kodu = @old
LIMIT 1";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@mag", magaza);
                        cmd.Parameters.AddWithValue("@ted", tedarikci);
                        cmd.Parameters.AddWithValue("@old", oldCode);
                        string yeni = cmd.ExecuteScalar()?.ToString()?.Trim();
                        return string.IsNullOrWhiteSpace(yeni) ? null : yeni;
                    }
                }
            }

            string KoduDonustur(string baseCode)
            {
                // Replacement code first, then prefix and suffix, else the code itself; with
                // prefix "HB-", code "555" gives "HB-555".
                if (!string.IsNullOrWhiteSpace(rastgeleTip))
                {
                    return YeniKodGetir(baseCode) ?? baseCode;
                }
                if (!string.IsNullOrWhiteSpace(onKod) || !string.IsNullOrWhiteSpace(arkaKod))
                {
                    return onKod + baseCode + arkaKod;
                }
                return baseCode;
            }
        }

        /// <summary>
        /// Loads pending rows of one kind for one supplier, leaving out rows whose value is NULL.
        /// The query has no store filter, so every store that selects this supplier gets the same
        /// rows.
        /// </summary>
        private async Task<List<UpdateRecord>> GetUpdateRecordsAsync(string updateType, string tedarikci)
        {
            var records = new List<UpdateRecord>();
            const string dbFile = "opencartdb.sqlite";
            var connStr = $"Data Source={dbFile};Version=3;Journal Mode=WAL;BusyTimeout=15000";
            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();
                string sql = @"SELECT urun_kodu, guncellenecek_deger, tedarikci
                               FROM guncelleme_yap
                               WHERE guncellenecek_deger IS NOT NULL
                                 AND guncellenecek_alan = @type
                                 AND tedarikci = @tedarikci";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@type", updateType);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                    using (var rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            records.Add(new UpdateRecord
                            {
                                urun_kodu = rdr.GetString(0),
                                guncellenecek_deger = rdr.GetString(1),
                                tedarikci = rdr.GetString(2)
                            });
                        }
                    }
                }
            }
            return records;
        }

        /// <summary>
        /// Builds the store's supplier list as "   - name" lines, one per row of
        /// magaza_tedarikci_secimi; ProcessSingleStoreAsync parses this text back into names.
        /// </summary>
        private async Task<string> GetTedarikcilerListAsync(string magazaForDb)
        {
            var sb = new StringBuilder();
            const string dbFile = "opencartdb.sqlite";
            var connStr = $"Data Source={dbFile};Version=3;Journal Mode=WAL;BusyTimeout=15000";
            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand("SELECT tedarikci FROM magaza_tedarikci_secimi WHERE magaza = @magaza", conn))
                {
                    cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                    using (var rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            sb.AppendLine("   - " + rdr.GetString(0));
                        }
                    }
                }
            }
            // Placeholder text for a store with no suppliers; it does not start with "   - ", so
            // the caller processes none.
            return sb.Length == 0 ? "   (Herhangi bir tedarikçi kaydı yok)\n" : sb.ToString();
        }

        /// <summary>
        /// Every message is masked by GunlukMaskesi before it is shown.
        /// </summary>
        private void AppendTextSafe(string text)
        {
            // Log ekranı da dahil — bkz. GunlukMaskesi (yalnızca raporlara maske basmak yetmez)
            text = GunlukMaskesi.Maskele(text);
            // Calls from worker threads are marshalled to the UI thread with Invoke, which waits
            // until the text has been appended.
            if (OutputRichTextBox.InvokeRequired)
                OutputRichTextBox.Invoke(new Action(() => OutputRichTextBox.AppendText(text)));
            else
                OutputRichTextBox.AppendText(text);
        }

        #region Veritabanı Yardımcı Fonksiyonları
        /// <summary>
        /// Reads the critical-stock threshold for the store and supplier, using the caller's open
        /// connection.
        /// </summary>
        private async Task<int> GetKritikStokMagazaTedarikciAsync(SQLiteConnection conn,
                                                                  string platform,
                                                                  string magazaForDb,
                                                                  string tedarikci)
        {
            const string sql = @"
SELECT kritik_stok_magaza_tedarikci
FROM magaza_tedarikci_secimi
WHERE platform = @platform
  AND magaza   = @magaza
  AND tedarikci= @tedarikci
LIMIT 1;";
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@platform", platform);
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                object val = await cmd.ExecuteScalarAsync();
                // No row or a NULL value gives 0, which disables the threshold.
                if (val == null || val == DBNull.Value) return 0;

                // A value that is not an integer, such as "2.5", also gives 0.
                return int.TryParse(val.ToString(), out int k) ? k : 0;
            }
        }

        /// <summary>
        /// Returns basePrice adjusted by the first matching margin rule, or null when none matches.
        /// filterColumn is pasted into the SQL text, so only column names such as the callers'
        /// literals "kategori", "marka" and "tip" may be passed.
        /// </summary>
        private async Task<decimal?> GetAdjustedPriceAsync(SQLiteConnection conn,
                                                           string platform,
                                                           string magazaForDb,
                                                           string tedarikci,
                                                           string filterColumn,
                                                           string filterValue,
                                                           decimal basePrice)
        {
            string priceFilter = string.Empty;
            // Every rule except tip "Sabit" must have a price range that contains basePrice,
            // bounds included; a Sabit rule matches at any price.
            if (!filterColumn.Equals("tip", StringComparison.OrdinalIgnoreCase) ||
                !filterValue.Equals("Sabit", StringComparison.OrdinalIgnoreCase))
            {
                priceFilter = "AND @basePrice >= CAST(baslangic_fiyati AS REAL) AND @basePrice <= CAST(bitis_fiyati AS REAL)";
            }

            // When several ranges contain the price, the one with the highest start wins; for 150,
            // a 100–200 range is chosen over a 0–500 range.
            string sql = @"SELECT artis_orani, ek_tutar
FROM karoranlari
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND " + filterColumn + @" = @filterValue
  " + priceFilter + @"
ORDER BY CAST(baslangic_fiyati AS REAL) DESC
LIMIT 1";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@platform", platform);
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                cmd.Parameters.AddWithValue("@filterValue", filterValue);
                cmd.Parameters.AddWithValue("@basePrice", basePrice);

                using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    if (await rdr.ReadAsync())
                    {
                        // A NULL or unparsable column leaves its value at 0, so a rule with
                        // neither rate nor extra returns basePrice unchanged.
                        decimal.TryParse(rdr["artis_orani"].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal artisOrani);
                        decimal.TryParse(rdr["ek_tutar"].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal ekTutar);
                        // 100 with rate 20 and extra 5 gives 100 × 1.2 + 5 = 125.00; rounding is
                        // to two decimals with halves away from zero, so 10.005 becomes 10.01.
                        decimal adjustedPrice = basePrice * (1 + artisOrani / 100) + ekTutar;
                        return Math.Round(adjustedPrice, 2, MidpointRounding.AwayFromZero);
                    }
                }
            }
            return null;
        }
        #endregion

        /// <summary>
        /// One row of guncelleme_yap: the code, the new value as text, and the supplier. The stock
        /// pass parses the value as an integer and the price pass as a decimal.
        /// </summary>
        internal class UpdateRecord
        {
            public string urun_kodu { get; set; }
            public string guncellenecek_deger { get; set; }
            public string tedarikci { get; set; }
        }
    }
}
