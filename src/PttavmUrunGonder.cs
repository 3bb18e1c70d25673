/*
 * Prepares a supplier's products from local SQLite files and sends them to the PttAVM SOAP
 * service. It sends either full product records (UpdateProductsV3) or stock/price updates
 * (UpdateProductsStockPrice) for all products, for queued changed codes, or only for listings that
 * differ from PttAVM's copy. Each path reads products in pages of 1000 and applies a blacklist,
 * critical stock, a profit-margin price chain, variant title replacement and barcode rewriting
 * before building requests. Every send attempt uses a fresh client, with up to three attempts per
 * batch. CevabiKaydet queues tracking IDs for TakipSonuclariniYoklaAsync, and static locks guard
 * the shared comparison file.
 */
using Opencart_Pazaryeri_Entegrasyonu.PttavmService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Attribute = Opencart_Pazaryeri_Entegrasyonu.PttavmService.Attribute;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Holds one store's key and PttAVM credentials; most state lives in locals of each public
    /// method. The state shared between calls is the log target, the pending tracking list, the
    /// per-supplier random-barcode cache and, across all instances, the static comparison lock
    /// table and counter.
    /// </summary>
    public class PttavmUrunGonder
    {
        /// <summary>
        /// Store key used as the magaza filter in every blacklist, settings, margin, critical stock
        /// and code-mapping query, and as the row key in the comparison file.
        /// </summary>
        private readonly string magazaKey;
        /// <summary>
        /// User name placed into the WCF UserName credentials of every client this class builds; it
        /// also appears in the start and AUTH log lines.
        /// </summary>
        private readonly string kullaniciAdi;
        private readonly string sifre;
        /// <summary>
        /// Long-lived client opened by Baslat and closed by Bitir; the send, tracking and listing
        /// calls each build their own client through YeniPttIstemcisiOlustur instead of using this
        /// one.
        /// </summary>
        private ServiceClient client;

        // Rastgele barkod geçişi için kullanılan kod veritabanı
        private const string PttKodBaglantisi = "Data Source=pttavm.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;";

        /// <summary>
        /// Log target for LogYaz; when it is null or disposed the text is dropped.
        /// GonderChangedAllAsync returns at once when both this and TekUrun are null.
        /// </summary>
        public RichTextBox OutputRichTextBox { get; set; }

        // Tek ürün modunda seçilen ürün kodu; boşsa normal toplu gönderim yapılır.
        public string TekUrunKodu { get; set; }

        // Tek ürün modunda bu ürünün her tanısı (neden gönderilmedi, HTTP yanıtı, işlem sonucu) tabloya yazılır.
        public TekUrunKancasi TekUrun { get; set; }

        // Tek ürün modunda kuyruk takibi bittiğinde: Urun Kodu / Sonuc / Aciklama.
        public readonly List<Tuple<string, string, string>> TekUrunSonuclari = new List<Tuple<string, string, string>>();

        /// <summary>
        /// Serialises appends to ptt_hata_log.txt from this instance; the lock object is per
        /// instance, so two instances writing at once do not share it.
        /// </summary>
        private readonly object _logLock = new object();

        /// <summary>
        /// One answered batch waiting for a queue poll: the TrackingId PttAVM returned, how many
        /// items the batch carried (not how many were accepted) and its batch number for log lines.
        /// </summary>
        private sealed class BekleyenPttTakip
        {
            public string TrackingId;
            public int GonderilenAdet;
            public int BatchNo;
        }
        /// <summary>
        /// Filled by CevabiKaydet for every response that carries a TrackingId, in every send mode;
        /// only TakipSonuclariniYoklaAsync reads and clears it, so entries from earlier calls
        /// remain until that method runs.
        /// </summary>
        private readonly List<BekleyenPttTakip> _bekleyenTakipler = new List<BekleyenPttTakip>();

        // Tedarikçi başına rastgele barkod geçişinin hazır olup olmadığı
        private readonly Dictionary<string, bool> _rastgeleGecis = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Single-slot semaphore around the random-barcode switch: only one switch runs at a time,
        /// and a caller that waited then finds the supplier's cached result instead of running the
        /// switch again.
        /// </summary>
        private readonly SemaphoreSlim _rastgeleGecisKilidi = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Stores the credentials and starts opening the shared client. Baslat is async void, so
        /// the constructor returns before the connection is open, and an open failure only reaches
        /// the log.
        /// </summary>
        public PttavmUrunGonder(string magazaKey, string kullaniciAdi, string sifre)
        {
            this.magazaKey = magazaKey;
            this.kullaniciAdi = kullaniciAdi;
            this.sifre = sifre;
            Baslat();
        }

        /// <summary>
        /// Per-run tallies printed in each method's summary; every public send method creates its
        /// own instance, so counts never carry over from one run to the next.
        /// </summary>
        private class PttCounters
        {
            /// <summary>
            /// Rows read from the product table, or, in GonderChangedAllAsync, the products loaded
            /// for the changed codes.
            /// </summary>
            public int TotalRead;
            /// <summary>
            /// Requests actually placed in a batch; products dropped by mandatory checks, missing
            /// category, VAT or margin are not counted here.
            /// </summary>
            public int AddedToQueue;
            /// <summary>
            /// Only GonderAsync fills this: products whose local category path has no PttAVM
            /// category mapping for this store and supplier.
            /// </summary>
            public int SkippedNoCategory;
            public int SkippedNoVat;
            public int SkippedNoMargin;
            /// <summary>
            /// Products whose supplier price was zero; depending on the method they are still sent
            /// with a zero or null price, or sent with stock 0.
            /// </summary>
            public int PriceZero;
            public int VariantSkippedNoMargin;
            public int Batches;
            public int ItemsSent;        // PttAVM'nin işleme aldığını söylediği toplam ürün sayısı
            public int ItemsNotProcessed; // işleme alınmayan/atlanan ürün sayısı
        }

        /// <summary>
        /// Opens the shared client with raised message limits and timeouts and the store
        /// credentials. Errors are caught and logged, because an async void method has no caller
        /// that could observe them.
        /// </summary>
        private async void Baslat()
        {
            try
            {
                client = new ServiceClient();
                // Only a BasicHttpBinding is tuned; any other binding type keeps the limits from
                // configuration.
                if (client.Endpoint.Binding is BasicHttpBinding basicHttpBinding)
                {
                    // Raises the received-message limit to 20,000,000 bytes so large answers such
                    // as listing pages and tracking details fit. MaxBufferSize gets the same
                    // value, since a buffered BasicHttpBinding requires the two to match.
                    basicHttpBinding.MaxReceivedMessageSize = 20000000;
                    basicHttpBinding.MaxBufferSize = 20000000;
                    // Five-minute send and receive timeouts give a batch of up to 1000 products
                    // room to upload and be answered before WCF gives up.
                    basicHttpBinding.SendTimeout = TimeSpan.FromMinutes(5);
                    basicHttpBinding.ReceiveTimeout = TimeSpan.FromMinutes(5);
                }

                client.ClientCredentials.UserName.UserName = kullaniciAdi;
                client.ClientCredentials.UserName.Password = sifre;

                // Open blocks, so it runs on the thread pool; the UI thread that created this
                // object is not held while the connection is made.
                await Task.Run(() => { client.Open(); });
                LogYaz("[PTT][INFO] Servis bağlantısı açıldı.\n");
            }
            catch (Exception ex)
            {
                LogYaz($"[PTT][HATA] Servis açılırken: {ex}\n");
            }
        }

        /// <summary>
        /// Closes the shared client only when it reached the Opened state. It is async void, so
        /// callers continue, and print their summary, while the close is still running; close
        /// errors only go to the log.
        /// </summary>
        private async void Bitir()
        {
            try
            {
                if (client != null && client.State == CommunicationState.Opened)
                {
                    await Task.Run(() => { client.Close(); });
                    LogYaz("[PTT][INFO] Servis bağlantısı kapatıldı.\n");
                }
            }
            catch (Exception ex)
            {
                LogYaz($"[PTT][HATA] Servis kapanırken: {ex}\n");
            }
        }

        /// <summary>
        /// Appends text to the rich text box on its owning thread. From a worker thread it uses
        /// Invoke, which blocks the caller until the UI thread has appended, so log lines keep the
        /// order of the calls.
        /// </summary>
        private void LogYaz(string metin)
        {
            // Logging to the box is optional; without a live box the text is simply dropped and
            // nothing is written elsewhere.
            if (OutputRichTextBox == null || OutputRichTextBox.IsDisposed) return;
            if (OutputRichTextBox.InvokeRequired)
            {
                OutputRichTextBox.Invoke((MethodInvoker)(() => OutputRichTextBox.AppendText(metin)));
            }
            else
            {
                OutputRichTextBox.AppendText(metin);
            }
        }

        /// <summary>
        /// Full product upload for one supplier: products are read 1000 at a time (or only
        /// TekUrunKodu), filtered by mandatory fields, category and VAT, priced through the margin
        /// chain, given their outgoing barcodes and sent per batch with UpdateProductsV3. Two
        /// batches in a row that fail every attempt end the run with an exception.
        /// </summary>
        public async Task GonderAsync(string tedarikci)
        {
            var swAll = Stopwatch.StartNew();
            var counters = new PttCounters();
            // Single-product mode is on whenever TekUrunKodu has text; it narrows the product
            // query, adds raw request and response dumps, reason lines and the final queue poll.
            bool tekMod = !string.IsNullOrWhiteSpace(TekUrunKodu);
            // Tek ürün modunda ürünün burada elenme nedeni günlüğe yazılır (akışı değiştirmez).
            Action<string> tekNeden = neden => { if (tekMod) LogYaz("[NEDEN][PTT] " + neden + "\n"); };

            LogYaz($"[PTT][BAŞLA] MağazaKey={magazaKey}, Kullanıcı={kullaniciAdi}, Tedarikçi={tedarikci}\n");

            // --- Kara liste (platform + tedarikci + magaza ile iniyor) ---
            var yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Blacklist for this platform, store and supplier. Codes are trimmed and compared
            // ignoring case, and they are checked against the supplier's original codes before any
            // prefix, suffix or random code is applied.
            string klConnString = "Data Source=kara_liste.sqlite;Version=3;";
            using (var klConn = new SQLiteConnection(klConnString))
            {
                await klConn.OpenAsync();
                using var klCmd = klConn.CreateCommand();
                klCmd.CommandText =
                    @"SELECT urun_kodu 
              FROM kara_liste 
              WHERE platform = @p 
                AND magaza = @m 
                AND tedarikci = @t";
                // The platform is always the literal 'Ptt Avm'; the same spelling is used in every
                // table this class queries, so a different spelling would match no rows.
                klCmd.Parameters.AddWithValue("@p", "Ptt Avm");
                klCmd.Parameters.AddWithValue("@m", magazaKey);
                klCmd.Parameters.AddWithValue("@t", tedarikci);

                using var klRdr = await klCmd.ExecuteReaderAsync();
                while (await klRdr.ReadAsync())
                {
                    // Blank blacklist entries are skipped, so an empty code can never mark a
                    // product.
                    string kod = klRdr["urun_kodu"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(kod)) yasakliKodlar.Add(kod.Trim());
                }
            }

            // --- SELECT urunleri ---
            int offset = 0;
            int ardArdaCokenParti = 0; // art arda gönderilemeyen parti sayısı; 2 olursa gönderim sonlandırılır
            // Pages through the product table until a page comes back empty. The offset always
            // grows by 1000, because skipped products still occupy their place in the page query.
            while (true)
            {
                // UrunleriGetir is synchronous and opens its own connection, so it runs on the
                // thread pool.
                var batch = await Task.Run(() => UrunleriGetir(tedarikci, offset, 1000));
                if (batch.Count == 0) break;

                counters.Batches++;
                // TotalRead counts every row of the page, including products that are skipped
                // further down.
                counters.TotalRead += batch.Count;
                LogYaz($"[PTT][BATCH] #{counters.Batches} → {batch.Count} ürün hazırlandı (offset={offset})\n");

                // Requests for this page only; the list is sent as one UpdateProductsV3 call after
                // the loop over the page.
                var gonderilecekler = new List<ProductV3Request>();
                // --- opencartdb bağlantısı aç ve kullan ---
                using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    // One connection serves the whole page: critical stock, margin rules, code
                    // settings and code lookups all run on it.
                    await conn.OpenAsync();

                    foreach (var db in batch)
                    {
                        // KARA LİSTE KONTROL
                        if (yasakliKodlar.Contains(db.Barkod))
                        {
                            // A blacklisted product is not dropped: it continues through the
                            // checks below and is sent with stock 0 and price 0.
                            db.Stok = 0;
                            db.KDVli = 0;
                        }
                        if ((db.VaryantListesi != null) && (db.VaryantListesi.Count > 0))
                        {
                            foreach (var db_v in db.VaryantListesi)
                            {
                                // A variant is zeroed when its own barcode is blacklisted or when
                                // its parent's barcode is, so blacklisting a parent covers all of
                                // its variants.
                                if ((yasakliKodlar.Contains(db_v.Barkod)) || (yasakliKodlar.Contains(db.Barkod)))
                                {
                                    db_v.Stok = 0;
                                    db_v.Fiyat = 0;
                                }
                            }
                        }


                        // KRİTİK STOK UYGULAMA (magaza+platform kombinasyonu + tedarikci bazli)
                        int kritikStok = await GetKritikStokMagazaTedarikciAsync(
                            conn,
                            "Ptt Avm",
                            magazaKey,
                            tedarikci?.Trim() ?? string.Empty
                        );
                        // ürün adına kelime kurallarını uygula
                        db.UrunAdi = Opencart_Pazaryeri_Entegrasyonu.Services.UrunAdiKelimeKurali.Uygula(
                            "Ptt Avm", magazaKey, tedarikci?.Trim() ?? string.Empty, db.UrunAdi, db.Barkod);
                        // ZORUNLU ALAN KONTROLÜ
                        if (string.IsNullOrWhiteSpace(db.Barkod) || string.IsNullOrWhiteSpace(db.UrunAdi))
                        {
                            // The name check runs after UrunAdiKelimeKurali.Uygula, so a name
                            // emptied by the word rules also drops the product. Products dropped
                            // here are not counted in any summary field.
                            tekNeden("Ürün barkodu ya da adı boş.");
                            continue;
                        }

                        // The threshold read above is the same for every product of the run, and
                        // it applies even when it is 0, so any stock of 0 or less becomes 0. With
                        // a threshold of 3, stock 3 becomes 0 and stock 4 stays 4. For variant
                        // products only the variants are checked.
                        if (db.VaryantListesi == null || db.VaryantListesi.Count == 0)
                        {
                            if (db.Stok <= kritikStok)
                                db.Stok = 0;
                        }
                        else
                        {
                            foreach (var variant in db.VaryantListesi)
                            {
                                if (variant.Stok <= kritikStok)
                                    variant.Stok = 0;
                            }
                        }



                        // Kategoriyi de HEDEF mağaza + tedarikçi için bul
                        string kat = await Task.Run(() => KategoriBul(tedarikci, db.KategoriYolu));
                        // KategoriBul returns an empty string when no mapping exists for this
                        // store, supplier and exact local category path, which fails the parse and
                        // skips the product.
                        if (!int.TryParse(kat, out var hedefKatId))
                        {
                            counters.SkippedNoCategory++;
                            tekNeden("Kategori bulunamadı: '" + db.KategoriYolu + "' için PTT kategori eşleşmesi yok.");
                            continue;
                        }
                        // The local path is kept in KategoriYolu for the margin lookup; only the
                        // numeric PttAVM id goes into the request.
                        db.KategoriId = hedefKatId;

                        // KDV kontrolü (izinli KDV değerleri dışındaysa atlanır)
                        if (db.KdvOrani == null)
                        {
                            // KdvOrani is null when ParseAllowedVatOrNull rejected the stored
                            // rate, meaning anything other than 0, 1, 10 or 20, or a blank value.
                            counters.SkippedNoVat++;
                            tekNeden("KDV oranı geçersiz (PTT izinli KDV listesi dışında).");
                            continue;
                        }

                        // --- FİYAT HESABI ---

                        decimal baseGross = db.KDVli;
                        // A zero supplier price is only counted: the product skips the margin
                        // chain and continues, and DbyeToModel then sends PriceWithVat 0.
                        // Blacklisted products arrive here with price 0 as well.
                        if (baseGross == 0)
                        {
                            counters.PriceZero++;
                        }
                        else
                        {
                            // Tries the margin rules in a fixed order and stops at the first that
                            // returns a price: a row for this exact category path, then for the
                            // brand, then a range row of type 'Aralıklı', then a 'Sabit' row.
                            // Example: base 100 with a matching brand row of 20 % and 5 extra
                            // gives 100 × 1.20 + 5 = 125.00.
                            decimal? newGross = await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "kategori", db.KategoriYolu, baseGross)
                                             ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "marka", db.Marka, baseGross)
                                             ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "tip", "Aralıklı", baseGross)
                                             ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "tip", "Sabit", baseGross);

                            // No rule in any step of the chain: the product is left out of the
                            // request and counted as missing a margin.
                            if (!newGross.HasValue)
                            {
                                // Bu ürüne uyan bir kâr oranı karar zincirinin hiçbir aşamasında bulunmadı: gönderilmez, hata olarak sayılır
                                counters.SkippedNoMargin++;
                                tekNeden("Kâr oranı zinciri eşleşmedi: bu ürünü kapsayan kayıt yok (Kâr Oranları ekranı).");
                                continue;
                            }

                            // The price is replaced in place, so DbyeToModel and the variant
                            // offsets below work with the adjusted price, not the supplier price.
                            db.KDVli = newGross.Value;
                        }

                        // VaryantListesi is never null here, because UrunleriGetir always assigns
                        // a list. Only variants with a positive price are repriced, through the
                        // same chain as the parent, so the offset sent later lies between two
                        // adjusted prices.
                        foreach (var variant in db.VaryantListesi)
                        {
                            if (variant.Fiyat > 0)
                            {
                                // Ana ürünle aynı filtre zincirini kullanması gerekli
                                decimal? newVariantGross = await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "kategori", db.KategoriYolu, variant.Fiyat)
                                                        ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "marka", db.Marka, variant.Fiyat)
                                                        ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "tip", "Aralıklı", variant.Fiyat)
                                                        ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "tip", "Sabit", variant.Fiyat);

                                if (!newVariantGross.HasValue)
                                {
                                    // A variant without a matching rule stays in the request: it
                                    // is counted and its price set to 0, while the other variants
                                    // keep their adjusted prices.
                                    counters.VariantSkippedNoMargin++;
                                    // Kâr oranı bulunamayan varyantın fiyatı 0 olarak bırakılır.
                                    variant.Fiyat = 0;
                                    continue;
                                }

                                variant.Fiyat = newVariantGross.Value;
                            }
                        }

                        // When a variant's title equals its value, the title is replaced by a
                        // generic one. For title 'Kırmızı' with value 'Kırmızı' it becomes '1.
                        // Varyant'. If both are empty the title still changes, but the pair is
                        // dropped later because its value is blank.
                        foreach (var variant in db.VaryantListesi)
                        {
                            if (variant.Baslik1 == variant.Deger1)
                            {
                                variant.Baslik1 = "1. Varyant";
                            }

                            if (variant.Baslik2 == variant.Deger2)
                            {
                                variant.Baslik2 = "2. Varyant";
                            }
                        }

                        #region kod_degistir
                        // =====================================================
                        // KOD PREFİX/SUFFIX + RASTGELE TYPE + VARYANTLARA UYGULA
                        // =====================================================
                        using (var codeSetCmd = new SQLiteCommand(@"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
  FROM kod_degistir_ayarlari
 WHERE platform=@pl AND magaza=@mz AND tedarikci=@td
 LIMIT 1", conn))
                        {
                            // Code settings are read for every product from kod_degistir_ayarlari;
                            // only the first matching row counts, and with no row the barcodes are
                            // sent unchanged.
                            codeSetCmd.Parameters.AddWithValue("@pl", "Ptt Avm");
                            codeSetCmd.Parameters.AddWithValue("@mz", magazaKey);
                            codeSetCmd.Parameters.AddWithValue("@td", tedarikci);

                            using (var codeRdr = await codeSetCmd.ExecuteReaderAsync())
                            {
                                if (await codeRdr.ReadAsync())
                                {
                                    string onKod = (codeRdr["on_kod"]?.ToString() ?? "").Trim();
                                    string arkaKod = (codeRdr["arka_kod"]?.ToString() ?? "").Trim();
                                    string rndType = codeRdr["rastgele_barkod_tipi"]?.ToString();
                                    string varChange = codeRdr["varyant_barkod_degistir"]?.ToString();

                                    // Any non-blank rastgele_barkod_tipi switches to the
                                    // mapped-code lookup; prefix and suffix are then ignored for
                                    // this product and its variants.
                                    bool hasRandom = !string.IsNullOrWhiteSpace(rndType);
                                    bool hasPrefix = !string.IsNullOrWhiteSpace(onKod);
                                    bool hasSuffix = !string.IsNullOrWhiteSpace(arkaKod);
                                    // Variant barcodes are rewritten only when
                                    // varyant_barkod_degistir is 'Evet' in any letter case;
                                    // otherwise only the parent barcode changes.
                                    bool applyToVariants = !string.IsNullOrWhiteSpace(varChange)
                                        && varChange.Equals("Evet", StringComparison.OrdinalIgnoreCase);

                                    // ANA ÜRÜN BARKODU
                                    if (hasRandom)
                                    {
                                        // gonderim is true here, so once the supplier's random
                                        // switch is done and no mapping exists yet,
                                        // LookupYeniKodAsync asks
                                        // RastgeleBarkodServisi.EksikseUret for one. A blank
                                        // result keeps the original barcode.
                                        string newCode = await LookupYeniKodAsync(conn, "Ptt Avm", magazaKey, tedarikci, db.Barkod, true, false);
                                        if (!string.IsNullOrWhiteSpace(newCode))
                                        {
                                            db.Barkod = newCode;
                                        }
                                    }
                                    else
                                    {
                                        bool hasAffix = hasPrefix || hasSuffix;
                                        if (hasAffix)
                                        {
                                            // Prefix and suffix are joined around the original
                                            // code: prefix 'PT-', code '123' and suffix '-X' give
                                            // 'PT-123-X'. Either part may be empty.
                                            db.Barkod = (hasPrefix ? onKod : "") + db.Barkod + (hasSuffix ? arkaKod : "");
                                        }
                                    }

                                    // VARYANT BARKODLARI (SADECE VARYANT_BARKOD_DEGISTIR == Evet)
                                    if (applyToVariants && db.VaryantListesi != null && db.VaryantListesi.Count > 0)
                                    {
                                        foreach (var v in db.VaryantListesi)
                                        {
                                            string vb = v.Barkod ?? "";

                                            if (hasRandom)
                                            {
                                                // The same lookup with varyant set to true, so a
                                                // missing variant code is requested as a variant
                                                // code; a blank result keeps the old barcode.
                                                string newVarCode = await LookupYeniKodAsync(conn, "Ptt Avm", magazaKey, tedarikci, vb, true, true);
                                                if (!string.IsNullOrWhiteSpace(newVarCode))
                                                {
                                                    v.Barkod = newVarCode;
                                                }
                                            }
                                            else
                                            {
                                                bool hasAffix = hasPrefix || hasSuffix;
                                                if (hasAffix)
                                                {
                                                    // A null variant barcode was turned into an empty
                                                    // string above, so with a prefix and suffix the
                                                    // result consists of the prefix and suffix alone.
                                                    v.Barkod = (hasPrefix ? onKod : "") + vb + (hasSuffix ? arkaKod : "");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        #endregion

                        // DB -> İSTEK nesnesine çevir (kod prefix/suffix/rastgele sonrası)
                        var modelItem = DbyeToModel(db);

                        // DbyeToModel returns null for a variant product when no variant has both
                        // a barcode and at least one complete title/value pair.
                        if (modelItem == null)
                        {
                            tekNeden("Ürün modele dönüştürülemedi (zorunlu alan eksik).");
                            continue;
                        }

                        gonderilecekler.Add(modelItem);
                        counters.AddedToQueue++;

                    } // foreach db
                } // using conn opencartdb.sqlite


                // --- GÖNDERİM ---
                if (gonderilecekler.Any())
                {
                    // Each batch gets up to three attempts; partiAlinan keeps the accepted count
                    // of the attempt that got an answer, and stays 0 if none did.
                    int maxDeneme = 3;
                    int partiAlinan = 0; // PttAVM'nin bu partiyi işleme aldığı son deneme sonucu
                    bool basarili = false;
                    int denemeSayisi = 0;
                    // --- GÖNDERİM ---
                    while (!basarili && denemeSayisi < maxDeneme)
                    {
                        denemeSayisi++;
                        // A fresh client per attempt: a channel in the Faulted state cannot be
                        // reused, so each failed attempt aborts its own client and the next one
                        // starts with a new channel.
                        var localClient = YeniPttIstemcisiOlustur();

                        try
                        {
                            var swBatch = Stopwatch.StartNew();

                            LogYaz($"[PTT][AUTH] Magaza={magazaKey} | Kullanici={kullaniciAdi} | Deneme={denemeSayisi}{Environment.NewLine}");
                            LogYaz($"[PTT][CALL] UpdateProductsV3 → {gonderilecekler.Count} item{Environment.NewLine}");
                            // In single-product mode the whole request and response are dumped as
                            // indented JSON. The empty catch keeps a serialization error from
                            // turning into a failed send attempt.
                            if (tekMod)
                            {
                                try
                                {
                                    LogYaz("[HAM İSTEK] UpdateProductsV3:\n" +
                                        Newtonsoft.Json.JsonConvert.SerializeObject(gonderilecekler, Newtonsoft.Json.Formatting.Indented) +
                                        "\n[HAM-SON]\n");
                                }
                                catch { }
                            }

                            // UpdateProductsV3 blocks, so it runs on the thread pool; the list is
                            // copied into the array the service expects.
                            var result = await Task.Run(() => localClient.UpdateProductsV3(gonderilecekler.ToArray()));

                            if (tekMod)
                            {
                                try
                                {
                                    LogYaz("[HAM YANIT] " +
                                        Newtonsoft.Json.JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented) +
                                        "\n[HAM-SON]\n");
                                }
                                catch { }
                            }

                            // Başarılı ise kapat
                            localClient.Close();

                            swBatch.Stop();

                            // CevabiKaydet logs the answer, queues its TrackingId and returns how
                            // many items PttAVM says it will process, capped at the batch size. An
                            // answered call counts as a successful attempt even when it accepted
                            // nothing, so a rejected batch is not resent.
                            int alindi = CevabiKaydet(result, counters.Batches, gonderilecekler.Count);
                            partiAlinan = alindi;
                            counters.ItemsSent += alindi;
                            // Any answered call resets the consecutive-failure counter, even a
                            // rejection with 0 accepted.
                            ardArdaCokenParti = 0;
                            basarili = true;

                            if (alindi > 0)
                                LogYaz($"[PTT][OK] Batch #{counters.Batches} işleme alındı. Adet={alindi}/{gonderilecekler.Count}, Süre={swBatch.ElapsedMilliseconds}ms{Environment.NewLine}");
                            else
                                LogYaz($"[PTT][RET] Batch #{counters.Batches} PttAVM tarafından işleme ALINMADI (0/{gonderilecekler.Count} ürün){PttRetSebebi(result)}\n");
                        }
                        catch (Exception ex)
                        {
                            // Abort instead of Close, because Close on a channel in the Faulted
                            // state throws; the next attempt uses a new client anyway.
                            localClient.Abort(); // Problem varsa abort

                            // Günlüğe ve dosyaya yalnız kısa sebep satırı yazılır.
                            LogExceptionShort($"[PTT][HATA] Batch #{counters.Batches} | Deneme {denemeSayisi}/{maxDeneme} başarısız.", ex);

                            if (denemeSayisi < maxDeneme)
                            {
                                // The wait grows with the attempt: 10 s after the first failure
                                // and 20 s after the second. After the third failure the batch is
                                // given up.
                                int wait = denemeSayisi * 10000;
                                LogYaz($"[PTT][BEKLEME] Sunucu meşgul. {wait / 1000} saniye sonra tekrar denenecek...\n");
                                await Task.Delay(wait);
                            }
                            else
                            {
                                // Two pages in a row that fail all three attempts throw
                                // InvalidOperationException('PTT_COKTU'). It leaves GonderAsync
                                // before the tracking poll, Bitir and the summary run.
                                ardArdaCokenParti++;
                                LogYaz($"[PTT][PARTİ ATLANDI] Batch #{counters.Batches} {maxDeneme} denemede de gönderilemedi"
                                     + $" ({gonderilecekler.Count} ürün BU TURDA GÖNDERİLMEDİ); sıradaki partiye geçiliyor.\n");
                                // Art arda iki parti gönderilemezse gönderim durdurulur.
                                if (ardArdaCokenParti >= 2)
                                {
                                    LogYaz($"[PTT][SİSTEM ÇÖKMESİ] Art arda {ardArdaCokenParti} parti çöktü — PTT yanıt vermiyor!\n");
                                    throw new InvalidOperationException("PTT_COKTU");
                                }
                            }
                        }
                    }
                    // Items of this page that PttAVM did not take: a batch of 1000 with 950
                    // accepted adds 50, and a batch that failed all attempts adds all 1000.
                    counters.ItemsNotProcessed += gonderilecekler.Count - partiAlinan;
                }

                // offset artır → bir sonraki tur
                offset += 1000;
                // A half-second pause between pages before the next read and send.
                await Task.Delay(500);
            }

            // Tek ürün modunda kuyruğun gerçek işlenme sonucunu da bu taramaya dahil et
            if (!string.IsNullOrWhiteSpace(TekUrunKodu))
            {
                // Only single-product mode waits for the queue result; in batch mode the tracking
                // IDs stay in _bekleyenTakipler.
                LogYaz("[PTT][TAKİP] Tek ürün modu: kuyruk sonucu sorgulanıyor...\n");
                await TakipSonuclariniYoklaAsync();
            }
            // Bitir is not awaited, so the summary below may appear in the log before the close
            // message.
            Bitir();

            // === GENEL ÖZET ===
            swAll.Stop();
            LogYaz("[PTT][ÖZET]\n" +
                   $"  Okunan ürün: {counters.TotalRead}\n" +
                   $"  Kuyruğa eklenen: {counters.AddedToQueue}\n" +
                   $"  PttAVM'nin işleme aldığı: {counters.ItemsSent}\n" +
                   $"  İşleme alınmayan (ret/hata): {counters.ItemsNotProcessed}\n" +
                   $"  Batch sayısı: {counters.Batches}\n" +
                   $"  Atlanan (kategori yok): {counters.SkippedNoCategory}\n" +
                   $"  Atlanan (KDV yok): {counters.SkippedNoVat}\n" +
                   $"  Atlanan (kar oranı yok): {counters.SkippedNoMargin}\n" +
                   $"  0 fiyatlı ürün: {counters.PriceZero}\n" +
                   $"  Atlanan varyant (kar oranı yok): {counters.VariantSkippedNoMargin}\n" +
                   $"  Toplam süre: {swAll.Elapsed}\n");
        }

        /// <summary>
        /// Kısa hata satırını uygulama klasöründeki ptt_hata_log.txt dosyasına ekler.
        /// </summary>
        private void LogDosyayaYaz(string text)
        {
            // Any error while writing the file is swallowed, so logging to the file never
            // interrupts a send.
            try
            {
                // The file sits in the application base folder; each line starts with a local
                // timestamp with milliseconds, then the given text.
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ptt_hata_log.txt");
                lock (_logLock)
                {
                    File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
                }
            }
            catch
            {
                // log dosyasına yazmada sorun çıkarsa sessiz geç
            }
        }

        /// <summary>
        /// Tedarikçinin ürünlerini sayfa sayfa okur (tek ürün modunda yalnız o ürünü).
        /// </summary>
        private List<DbProduct> UrunleriGetir(string tedarikci, int offset, int take)
        {
            // Reads one page of up to take products for the supplier, ordered by urun_kodu so
            // consecutive offsets walk a stable order. In single-product mode the extra condition
            // leaves at most the rows with that code, so the second page is empty and the caller's
            // loop ends.
            var products = new List<DbProduct>();

            // The condition text and its parameter are added together; both depend on the same
            // TekUrunKodu test, so the SQL never names a parameter that was not bound.
            string tekKodSart = string.IsNullOrWhiteSpace(TekUrunKodu) ? "" : " AND urun_kodu = @tekKod";
            string sql = @"
        SELECT urun_kodu, urun_adi, aciklama,
               stok, desi, fiyat, kategori_yolu,
               resim_1, resim_2, resim_3, resim_4, resim_5,
               resim_6, resim_7, resim_8, resim_9, resim_10,
               kdv_orani, marka
          FROM urun_tablosu
         WHERE kaynak_adi = @tedarikci" + tekKodSart + @"
         ORDER BY urun_kodu
         LIMIT @take OFFSET @offset";

            using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                if (!string.IsNullOrWhiteSpace(TekUrunKodu))
                    cmd.Parameters.AddWithValue("@tekKod", TekUrunKodu);
                cmd.Parameters.AddWithValue("@take", take);
                cmd.Parameters.AddWithValue("@offset", offset);

                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // Desi is rounded up to a whole number: 2.3 becomes 3, 2.0 stays 2, and a
                        // NULL becomes 0.
                        decimal desi = Math.Ceiling(
                            rdr["desi"] != DBNull.Value ? Convert.ToDecimal(rdr["desi"]) : 0);

                        // fiyat is parsed with the invariant culture, so the stored text must use
                        // a dot for decimals, as in '12.50'. Text columns that are NULL become
                        // empty strings through ToString.
                        var p = new DbProduct
                        {
                            Barkod = rdr["urun_kodu"].ToString(),
                            UrunAdi = rdr["urun_adi"].ToString(),
                            Aciklama = rdr["aciklama"].ToString(),
                            Stok = rdr["stok"] != DBNull.Value ? Convert.ToInt32(rdr["stok"]) : 0,
                            Desi = desi,
                            KDVli = rdr["fiyat"] != DBNull.Value
                                ? decimal.Parse(rdr["fiyat"].ToString(), CultureInfo.InvariantCulture)
                                : 0,
                            KategoriYolu = rdr["kategori_yolu"].ToString(),
                            KdvOrani = ParseAllowedVatOrNull(rdr["kdv_orani"]),
                            Marka = rdr["marka"]?.ToString(),
                            Resimler = new List<string>()
                        };

                        // 10 resim kolonunu tara
                        for (int i = 1; i <= 10; i++)
                        {
                            // Only non-blank image columns are kept, in column order from resim_1
                            // to resim_10, so the first stored image stays the first image in the
                            // request.
                            var col = $"resim_{i}";
                            if (rdr[col] != DBNull.Value &&
                                !string.IsNullOrWhiteSpace(rdr[col].ToString()))
                            {
                                p.Resimler.Add(rdr[col].ToString());
                            }
                        }

                        // VARYANT VAR MI KONTROL ET
                        if (VaryantVarMi(p.Barkod, tedarikci, conn))
                        {
                            // Each product costs two extra queries on the same open connection, a
                            // count and then the variant rows. Products without variants get an
                            // empty list, never null, which later loops rely on.
                            p.VaryantListesi = VaryantlariGetir(p.Barkod, tedarikci, conn);
                        }
                        else
                        {
                            p.VaryantListesi = new List<DbVariant>();
                        }


                        products.Add(p);
                    }
                }
            }

            return products;
        }
        // =====================================================
        // VARYANT VAR MI?
        // =====================================================
        private bool VaryantVarMi(string barkod, string tedarikci, SQLiteConnection conn)
        {
            // Counts variant rows by parent code and supplier. The cast expects the provider to
            // return COUNT(*) as a 64-bit integer.
            string sql = @"
SELECT COUNT(*)
FROM urun_varyantlari
WHERE urun_kodu = @barkod
  AND kaynak_adi = @tedarikci";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@barkod", barkod);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                return (long)cmd.ExecuteScalar() > 0;
            }
        }
        private List<DbVariant> VaryantlariGetir(string barkod, string tedarikci, SQLiteConnection conn)
        {
            // Reads every variant row of one product for the supplier, with no ORDER BY, so the
            // list follows the database's order. Stock uses int.Parse and price the invariant
            // culture; NULL becomes 0 and NULL text becomes an empty string.
            var liste = new List<DbVariant>();

            string sql = @"
SELECT varyant_barkod,
       varyant_stok,
       varyant_fiyat,
       varyant_basligi_1,
       varyant_degeri_1,
       varyant_basligi_2,
       varyant_degeri_2
FROM urun_varyantlari
WHERE urun_kodu = @barkod
  AND kaynak_adi = @tedarikci";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@barkod", barkod);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        liste.Add(new DbVariant
                        {
                            Barkod = rdr["varyant_barkod"].ToString(),
                            Stok = rdr["varyant_stok"] != DBNull.Value
                                    ? int.Parse(rdr["varyant_stok"].ToString()) : 0,
                            Fiyat = rdr["varyant_fiyat"] != DBNull.Value
                                    ? decimal.Parse(rdr["varyant_fiyat"].ToString(), CultureInfo.InvariantCulture)
                                    : 0,

                            // 1. Varyant
                            Baslik1 = rdr["varyant_basligi_1"]?.ToString() ?? "",
                            Deger1 = rdr["varyant_degeri_1"]?.ToString() ?? "",

                            // 2. Varyant
                            Baslik2 = rdr["varyant_basligi_2"]?.ToString() ?? "",
                            Deger2 = rdr["varyant_degeri_2"]?.ToString() ?? ""
                        });
                    }
                }
            }

            return liste;
        }

        private string KategoriBul(string tedarikci, string eskiYol)
        {
            // Looks up the PttAVM category id mapped to the local category path for this store and
            // supplier. The path must match exactly, and every call opens a new connection.
            using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                conn.Open();

                string sql = @"
            SELECT pazaryeri_kategori_id
              FROM kategori_eslestirme
             WHERE platform = 'Ptt Avm'
               AND magaza = @magaza
               AND tedarikci = @tedarikci
               AND sizin_kategoriniz = @eskiYol
             LIMIT 1";

                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@magaza", magazaKey);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                    cmd.Parameters.AddWithValue("@eskiYol", eskiYol);

                    var result = cmd.ExecuteScalar();
                    // No row yields null and an empty string is returned; a NULL id also becomes
                    // an empty string through ToString. Either way the caller's int.TryParse fails
                    // and the product is skipped.
                    return result == null ? "" : result.ToString();
                }
            }
        }

        /// <summary>
        /// Finds the margin rule for one filter and applies it as base × (1 + artis_orani / 100) +
        /// ek_tutar, rounded to two decimals away from zero. It returns null when no row matches,
        /// which lets callers chain the four lookups with ??. Example: base 80, rate 25 and extra
        /// 2.50 give 80 × 1.25 + 2.5 = 102.50.
        /// </summary>
        private async Task<decimal?> GetAdjustedPriceAsync(
            SQLiteConnection conn,
            string platform,
            string magazaForDb,
            string tedarikci,
            string filterColumn,
            string filterValue,
            decimal basePrice)
        {
            // Sabit tipteki kayıtlar dışında fiyat aralığı filtresi uygulanır.
            string aralikFiltresi = "";
            // Every filter except tip = 'Sabit' must have basePrice between baslangic_fiyati and
            // bitis_fiyati, both ends inclusive, after casting the bounds to REAL. A 'Sabit' row
            // applies to any price.
            if (!filterColumn.Equals("tip", StringComparison.OrdinalIgnoreCase)
                || !filterValue.Equals("Sabit", StringComparison.OrdinalIgnoreCase))
            {
                aralikFiltresi = "AND @basePrice >= CAST(baslangic_fiyati AS REAL) AND @basePrice <= CAST(bitis_fiyati AS REAL)";
            }

            // filterColumn is written into the SQL text rather than bound as a parameter; every
            // caller in this class passes one of kategori, marka or tip. When several rows match,
            // the row with the highest start price wins.
            string sql = $@"
        SELECT artis_orani, ek_tutar
        FROM karoranlari
        WHERE platform = @platform
          AND magaza = @magaza
          AND tedarikci = @tedarikci
          AND {filterColumn} = @filterValue
          {aralikFiltresi}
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
                        // A missing or non-numeric rate or extra amount parses as 0, so such a row
                        // still matches and simply contributes nothing; with both empty the base
                        // price comes back unchanged.
                        decimal.TryParse(
                            rdr["artis_orani"]?.ToString(),
                            NumberStyles.Any,
                            CultureInfo.InvariantCulture,
                            out decimal artisOrani);

                        decimal.TryParse(
                            rdr["ek_tutar"]?.ToString(),
                            NumberStyles.Any,
                            CultureInfo.InvariantCulture,
                            out decimal ekTutar);

                        decimal newPrice =
                            basePrice * (1 + (artisOrani / 100m)) + ekTutar;

                        // Midpoint rounding goes away from zero: 102.505 becomes 102.51.
                        return Math.Round(newPrice, 2, MidpointRounding.AwayFromZero);
                    }
                }
            }

            return null;
        }

        private ProductV3Request DbyeToStokFiyatModel(DbProduct db)
        {
            // Builds a minimal UpdateProductsV3 request with code, barcode, price and quantity
            // only. Variants carry their barcode, stock and price offset: with parent 100, a
            // variant at 90 is sent as -10 and one at 120 as +20.
            decimal baseGross = db.KDVli;

            var istek = new ProductV3Request
            {
                ProductCode = db.Barkod,
                Barcode = db.Barkod,
                PriceWithVat = baseGross, // ana ürünün kesin fiyatı
                Quantity = db.Stok
            };

            // Varyantlar (varsa) — PttAVM kuralı: varyant fiyatı = varyantın KDV'li fiyatı - ana ürünün KDV'li fiyatı (NEGATİF olabilir)
            if (db.VaryantListesi != null && db.VaryantListesi.Any())
            {
                var variants = db.VaryantListesi
                    .Where(v => !string.IsNullOrWhiteSpace(v.Barkod))
                    .Select(v => new VariantV3
                    {
                        VariantBarcode = v.Barkod,
                        Quantity = v.Stok,
                        Price = v.Fiyat - baseGross
                    })
                    .ToArray();

                // Returns null when every variant lacks a barcode, so the product is not sent
                // without its variants.
                if (variants.Length == 0)
                {
                    // Varyantlı ürünün hiçbir varyantında barkod yoksa istek oluşturulmaz.
                    return null;
                }

                istek.Variants = variants;
            }

            return istek;
        }

        private ProductV3Request DbyeToModel(DbProduct db)
        {
            // Maps a prepared product to a full UpdateProductsV3 request. The barcode serves as
            // both ProductCode and Barcode, the name serves as both Name and ShortDescription, and
            // the product is always sent as active with its image URLs in stored order.
            decimal baseGross = db.KDVli;

            var item = new ProductV3Request
            {
                Name = db.UrunAdi,
                ProductCode = db.Barkod,
                Barcode = db.Barkod,
                Brand = db.Marka,
                PriceWithVat = baseGross,
                VATRate = db.KdvOrani,
                Quantity = db.Stok,
                Desi = (double)(float)db.Desi,
                CategoryId = db.KategoriId,
                ShortDescription = db.UrunAdi,
                LongDescription = db.Aciklama,
                Active = true,
                Images = db.Resimler.Select(url => new ProductImageV3 { Url = url }).ToArray()
            };

            // UrunVaryantlari
            // PttAVM kuralı: varyant fiyatı = varyantın KDV'li fiyatı - ana ürünün KDV'li fiyatı (NEGATİF olabilir)
            if (db.VaryantListesi != null && db.VaryantListesi.Any())
            {
                var variants = db.VaryantListesi
                    .Select(v =>
                    {
                        // Up to two attributes per variant, one for each title/value pair that has
                        // both parts filled.
                        var attrs = new List<VariantAttrV3>();

                        if (!string.IsNullOrWhiteSpace(v.Baslik1) && !string.IsNullOrWhiteSpace(v.Deger1))
                            attrs.Add(new VariantAttrV3 { Definition = v.Baslik1, Value = v.Deger1 });

                        if (!string.IsNullOrWhiteSpace(v.Baslik2) && !string.IsNullOrWhiteSpace(v.Deger2))
                            attrs.Add(new VariantAttrV3 { Definition = v.Baslik2, Value = v.Deger2 });

                        // A variant with no complete pair, or with a blank barcode, is left out.
                        // If that removes every variant, the whole product returns null and the
                        // caller skips it.
                        if (attrs.Count == 0)
                            return null;

                        if (string.IsNullOrWhiteSpace(v.Barkod))
                            return null;

                        // Offset from the parent price, negative when the variant is cheaper: a
                        // variant at 110 with the parent at 125 is sent as -15.
                        decimal variantOffset = v.Fiyat - baseGross;

                        return new VariantV3
                        {
                            VariantBarcode = v.Barkod,
                            Quantity = v.Stok,
                            Price = variantOffset,
                            Attributes = attrs.ToArray()
                        };
                    })
                    .Where(x => x != null)
                    .ToArray();

                if (variants.Length == 0)
                {
                    return null;
                }

                item.Variants = variants;
            }

            return item;
        }

        private List<DbProduct> UrunleriGetirChanged(string tedarikci, List<string> kodlar)
        {
            // Loads the products behind a list of codes that may mix parent codes and variant
            // barcodes. Codes are deduplicated, each variant barcode adds its parent code, and the
            // product rows are then read in chunks. An empty input returns an empty list without
            // opening a connection.
            var products = new List<DbProduct>();
            if (!kodlar.Any()) return products;

            using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                conn.Open();

                // Tekrarsız kod listesi
                var kullanilacakKodlar = new List<string>();
                // Ordinal comparison: codes that differ only in letter case count as different
                // codes.
                var goruldu = new HashSet<string>(StringComparer.Ordinal);
                foreach (string tu in kodlar)
                {
                    if (!string.IsNullOrWhiteSpace(tu) && goruldu.Add(tu)) kullanilacakKodlar.Add(tu);
                }

                // Varyant barkodlarının ana ürün kodlarını bulur.
                const int parcaBoyu = 500;
                // Works on a copy, so parent codes appended during this pass are not searched
                // again as variant barcodes. Each chunk of at most 500 codes becomes one IN list
                // with numbered parameters, which keeps the statement within SQLite's
                // host-parameter limit.
                var varyantAranacak = kullanilacakKodlar.ToList();
                for (int s = 0; s < varyantAranacak.Count; s += parcaBoyu)
                {
                    var parca = varyantAranacak.GetRange(s, Math.Min(parcaBoyu, varyantAranacak.Count - s));
                    var parcaParametreleri = parca.Select((_, i) => "@v" + i).ToArray();

                    string varyantSql = @"
        SELECT DISTINCT urun_kodu
          FROM urun_varyantlari
         WHERE kaynak_adi = @td
           AND varyant_barkod IN (" + string.Join(", ", parcaParametreleri) + ")";

                    using (var vcmd = new SQLiteCommand(varyantSql, conn))
                    {
                        vcmd.Parameters.AddWithValue("@td", tedarikci);
                        for (int i = 0; i < parca.Count; i++) vcmd.Parameters.AddWithValue(parcaParametreleri[i], parca[i]);

                        using (var rdr = vcmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                string ust = rdr["urun_kodu"]?.ToString();
                                // Example: input 'A' and 'V1', where V1 is a variant of P, gives
                                // the list A, V1, P. V1 matches no product row in the next step
                                // and simply yields nothing.
                                if (!string.IsNullOrWhiteSpace(ust) && goruldu.Add(ust)) kullanilacakKodlar.Add(ust);
                            }
                        }
                    }
                }

                // Ürünlerin bulunduğu blok
                for (int baslangic = 0; baslangic < kullanilacakKodlar.Count; baslangic += parcaBoyu)
                {
                    // The product query has no ORDER BY, so the result follows the database's
                    // order, not the order of the input codes.
                    var parca = kullanilacakKodlar.GetRange(baslangic, Math.Min(parcaBoyu, kullanilacakKodlar.Count - baslangic));
                    var parcaParametreleri = parca.Select((_, i) => "@u" + i).ToArray();

                    string sql = @"
        SELECT urun_kodu, urun_adi, aciklama,
               stok, desi, fiyat, kategori_yolu,
               resim_1, resim_2, resim_3,
               resim_4, resim_5, resim_6,
               resim_7, resim_8, resim_9,
               resim_10, kdv_orani, marka
          FROM urun_tablosu
         WHERE kaynak_adi = @td
           AND urun_kodu IN (" + string.Join(", ", parcaParametreleri) + ")";

                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@td", tedarikci);
                        for (int i = 0; i < parca.Count; i++) cmd.Parameters.AddWithValue(parcaParametreleri[i], parca[i]);

                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                // Same conversions as UrunleriGetir: desi rounded up, stock via
                                // Convert, price parsed with the invariant culture.
                                decimal desi = Math.Ceiling(
                                    rdr["desi"] != DBNull.Value
                                        ? Convert.ToDecimal(rdr["desi"])
                                        : 0
                                );

                                var p = new DbProduct
                                {
                                    Barkod = rdr["urun_kodu"].ToString(),
                                    UrunAdi = rdr["urun_adi"].ToString(),
                                    Aciklama = rdr["aciklama"].ToString(),
                                    Stok = rdr["stok"] != DBNull.Value
                                        ? Convert.ToInt32(rdr["stok"])
                                        : 0,
                                    Desi = desi,
                                    KDVli = rdr["fiyat"] != DBNull.Value
                                        ? decimal.Parse(
                                            rdr["fiyat"].ToString(),
                                            CultureInfo.InvariantCulture)
                                        : 0,
                                    KategoriYolu = rdr["kategori_yolu"].ToString(),
                                    KdvOrani = ParseAllowedVatOrNull(rdr["kdv_orani"]),
                                    Marka = rdr["marka"]?.ToString(),
                                    Resimler = new List<string>()
                                };

                                for (int i = 1; i <= 10; i++)
                                {
                                    string col = $"resim_{i}";
                                    if (rdr[col] != DBNull.Value &&
                                        !string.IsNullOrWhiteSpace(rdr[col].ToString()))
                                    {
                                        p.Resimler.Add(rdr[col].ToString());
                                    }
                                }

                                // VARYANT KONTROL
                                if (VaryantVarMi(p.Barkod, tedarikci, conn))
                                {
                                    // The same two extra queries per product as in UrunleriGetir;
                                    // products without variants get an empty list.
                                    p.VaryantListesi =
                                        VaryantlariGetir(p.Barkod, tedarikci, conn);
                                }
                                else
                                {
                                    p.VaryantListesi = new List<DbVariant>();
                                }

                                products.Add(p);
                            } // end while
                        } // reader bitiyor
                    } // command bitiyor
                } // for bitiyor
            } // connection bitiyor

            return products;
        }

        /// <summary>
        /// Değişen ürünlerin stok/fiyatını toplu gönderir
        /// </summary>
        public async Task GonderChangedAllAsync(string tedarikci)
        {
            // Sends stock/price updates for changed products only. Codes come from guncelleme_yap,
            // or the single TekUrun code; products are loaded at once and sent in slices of 1000.
            // Unlike the full upload, a product without a price or margin rule is not dropped but
            // sent with stock 0 and no price.
            if (OutputRichTextBox == null && TekUrun == null) return;

            var swAll = Stopwatch.StartNew();
            var counters = new PttCounters();

            LogYaz("[PTT-CHANGED][BAŞLA] Tedarikçi: " + tedarikci + "\n");

            // --- guncelleme_yap tablosundan barkodları al ---
            List<string> kodlar;
            // In single-product mode the queue table is not read; the chosen code goes straight to
            // UrunleriGetirChanged, which also resolves it if it is a variant barcode.
            if (TekUrun != null)
            {
                // Tek ürün modunda doğrudan seçilen ürüne gidilir
                kodlar = new List<string> { TekUrun.UrunKodu };
            }
            else
            {
                // DISTINCT codes for the supplier from the change queue; the read runs on the
                // thread pool with its own connection.
                kodlar = await Task.Run(() =>
                {
                    var list = new List<string>();
                    const string connStr = @"Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
                    using (var conn = new SQLiteConnection(connStr))
                    using (var cmd = new SQLiteCommand(
                        "SELECT DISTINCT urun_kodu FROM guncelleme_yap WHERE tedarikci = @td", conn))
                    {
                        conn.Open();
                        cmd.Parameters.AddWithValue("@td", tedarikci);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read()) list.Add(rdr.GetString(0));
                        }
                    }
                    return list;
                });
            }

            LogYaz($"[PTT-CHANGED] Güncellenecek kod sayısı: {kodlar.Count}\n");
            if (!kodlar.Any())
            {
                LogYaz("[PTT-CHANGED] Gönderilecek değişen yok, çıkılıyor.\n\n");
                return;
            }

            // --- tüm ürünleri tek seferde çek ---
            var tumUrunler = await Task.Run(() => UrunleriGetirChanged(tedarikci, kodlar));

            // --- Kara liste (platform + tedarikci + magaza ile iniyor) ---
            var yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Blacklist for this store and supplier, with the platform written into the SQL; codes
            // are trimmed and matched ignoring case against the original codes.
            string klConnString = "Data Source=kara_liste.sqlite;Version=3;";
            using (var klConn = new SQLiteConnection(klConnString))
            {
                await klConn.OpenAsync();
                using var klCmd = klConn.CreateCommand();
                klCmd.CommandText =
                    @"SELECT urun_kodu 
              FROM kara_liste 
              WHERE platform = 'Ptt Avm' 
                AND magaza = @m 
                AND tedarikci = @t";
                klCmd.Parameters.AddWithValue("@m", magazaKey);
                klCmd.Parameters.AddWithValue("@t", tedarikci);

                using var klRdr = await klCmd.ExecuteReaderAsync();
                while (await klRdr.ReadAsync())
                {
                    string kod = klRdr["urun_kodu"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(kod))
                        yasakliKodlar.Add(kod.Trim());
                }
            }

            counters.TotalRead = tumUrunler.Count;
            LogYaz($"[PTT-CHANGED] {tumUrunler.Count} ürün hazırlandı.\n");
            if (!tumUrunler.Any())
            {
                LogYaz("[PTT-CHANGED] Ürün verisi yok, çıkılıyor.\n\n");
                return;
            }

            int offset = 0;
            // --- 1000'er parça halinde PttAVM'ye gönder ---
            while (true)
            {
                // Slices the in-memory list; nothing is read again from the database between
                // slices.
                var batch = tumUrunler.Skip(offset).Take(1000).ToList();
                if (!batch.Any()) break;

                counters.Batches++;
                LogYaz($"[PTT-CHANGED][BATCH] #{counters.Batches} → {batch.Count} ürün\n");

                var istegeHazir = new List<ProductStockPriceRequest>();
                int fiyatsizStokSifir = 0; // kâr oranı yok ya da fiyatı 0 olduğu için stoğu da sıfıra çekilen ürün adedi

                using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    await conn.OpenAsync();

                    foreach (var db in batch)
                    {
                        // KRİTİK STOK UYGULAMASI (magaza+platform kombinasyonu + tedarikci bazli)
                        int kritikStok = await GetKritikStokMagazaTedarikciAsync(
                        conn,
                        "Ptt Avm",
                        magazaKey,
                        tedarikci?.Trim() ?? string.Empty
                        );

                        // Products without a barcode or name are skipped without counting them.
                        if (string.IsNullOrWhiteSpace(db.Barkod) || string.IsNullOrWhiteSpace(db.UrunAdi))
                            continue; // kod ya da ürün adı yoksa atla

                        // Tek ürün modunda varyantların kod değiştirmeden önceki kodları tanı için saklanır
                        List<string> tekKaynaklar = TekUrun != null && db.VaryantListesi != null
                            ? db.VaryantListesi.Select(x => x.Barkod).ToList()
                            : null;

                        // ANA ÜRÜN KRİTİK STOK
                        if (kritikStok > 0)
                        {
                            // Here the threshold applies only when it is above 0, so with no
                            // threshold a negative stock is sent as read. For a threshold of 2,
                            // stock 2 becomes 0 and stock 3 stays.
                            if (db.VaryantListesi == null || db.VaryantListesi.Count == 0)
                            {
                                // varyant yok → ürün stoğuna bak
                                if (db.Stok <= kritikStok)
                                    db.Stok = 0;
                            }
                            else
                            {
                                // varyantlı ürün → her varyant için kritik stok uygula
                                foreach (var variant in db.VaryantListesi)
                                {
                                    if (variant.Stok <= kritikStok)
                                        variant.Stok = 0;
                                }
                            }
                        }

                        // KARA LİSTE KONTROL
                        bool karaListede = yasakliKodlar.Contains(db.Barkod);
                        // The blacklist check runs after critical stock but before pricing, so a
                        // blacklisted product reaches the price step with price 0 and stock 0.
                        if (karaListede)
                        {
                            db.Stok = 0;
                            db.KDVli = 0;
                            TekUrun?.Neden(TekUrun.UrunKodu, "Fiyat", "Ürün kara listede; fiyat gönderilmez, stok 0 gider.");
                        }
                        if ((db.VaryantListesi != null) && (db.VaryantListesi.Count > 0))
                        {
                            foreach (var db_v in db.VaryantListesi)
                            {
                                // Variants are zeroed when their own barcode or the parent is
                                // blacklisted; each one also gets its own diagnostic line in
                                // single-product mode.
                                if (yasakliKodlar.Contains(db_v.Barkod) || karaListede)
                                {
                                    db_v.Stok = 0;
                                    db_v.Fiyat = 0;
                                    TekUrun?.Neden(db_v.Barkod, "Fiyat", "Ürün kara listede; fiyat gönderilmez, stok 0 gider.");
                                }
                            }
                        }

                        //------------------  fiyat-----------------------
                        bool fiyatsiz = false;
                        decimal baseGross = db.KDVli;

                        // Three outcomes: a positive price that finds a rule is replaced; a
                        // positive price with no rule, or a rule giving 0 or less, is marked
                        // priceless; a zero price of a product that is not blacklisted is also
                        // marked priceless. A blacklisted product already has stock 0 and is
                        // neither counted nor marked.
                        if (baseGross > 0)
                        {
                            decimal? newGross = await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "kategori", db.KategoriYolu, baseGross)
                                             ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "marka", db.Marka, baseGross)
                                             ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "tip", "Aralıklı", baseGross)
                                             ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "tip", "Sabit", baseGross);

                            if (!newGross.HasValue || newGross.Value <= 0)
                            {
                                // Bu ürüne uyan bir kâr oranı yok: fiyat gönderilmez, stok 0 gider
                                TekUrun?.Neden(TekUrun.UrunKodu, "Fiyat", "Kâr oranı bulunamadı (kategori, marka, aralıklı ve sabit kâr oranlarından hiçbiri bu fiyata uymuyor); fiyat gönderilmez.");
                                TekUrun?.Neden(TekUrun.UrunKodu, "Stok", "Kâr oranı bulunamadığı ya da tedarikçi fiyatı 0 olduğu için PttAVM'ye fiyat gönderilmez; ürünün ve varyantlarının stoğu 0 gider.");
                                counters.SkippedNoMargin++;
                                // Setting the price to 0 makes DbyeToStokFiyatIstek send a null
                                // price, so the update carries stock only.
                                db.KDVli = 0;
                                fiyatsiz = true;
                            }
                            else
                            {
                                db.KDVli = newGross.Value;
                            }
                        }
                        else if (!karaListede)
                        {
                            TekUrun?.Neden(TekUrun.UrunKodu, "Stok", "Kâr oranı bulunamadığı ya da tedarikçi fiyatı 0 olduğu için PttAVM'ye fiyat gönderilmez; ürünün ve varyantlarının stoğu 0 gider.");
                            counters.PriceZero++;
                            fiyatsiz = true;
                        }

                        // Fiyatı gönderilemeyen ürünün ve varyantlarının stoğu 0 gider
                        if (fiyatsiz)
                        {
                            // The counter counts only products that actually lose stock here:
                            // stock 5 going to 0 counts, a product already at 0 does not.
                            if (db.Stok > 0 || (db.VaryantListesi != null && db.VaryantListesi.Any(x => x.Stok > 0)))
                                fiyatsizStokSifir++;
                            db.Stok = 0;
                            if (db.VaryantListesi != null)
                            {
                                foreach (var vr in db.VaryantListesi)
                                {
                                    vr.Stok = 0;
                                    vr.Fiyat = 0;
                                    TekUrun?.Neden(vr.Barkod, "Fiyat", "Kâr oranı bulunamadığı ya da tedarikçi fiyatı 0 olduğu için PttAVM'ye fiyat gönderilmez; ürünün ve varyantlarının stoğu 0 gider.");
                                }
                            }
                        }

                        // When the parent is priceless its variants were already zeroed, so only
                        // variants of priced products reach the chain. Any variant left without a
                        // price also loses its stock and is counted, so no variant goes out with
                        // stock but without a price.
                        foreach (var variant in db.VaryantListesi)
                        {
                            if (variant.Fiyat > 0)
                            {
                                decimal? newVariantGross = await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "kategori", db.KategoriYolu, variant.Fiyat)
                                                        ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "marka", db.Marka, variant.Fiyat)
                                                        ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "tip", "Aralıklı", variant.Fiyat)
                                                        ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "tip", "Sabit", variant.Fiyat);

                                if (!newVariantGross.HasValue || newVariantGross.Value <= 0)
                                {
                                    counters.VariantSkippedNoMargin++;
                                    variant.Fiyat = 0;
                                }
                                else
                                {
                                    variant.Fiyat = newVariantGross.Value;
                                }
                            }

                            // Varyant fiyatı yoksa (kara liste, kâr oranı yok ya da 0 fiyat) -> varyant stok 0
                            if (variant.Fiyat <= 0 && variant.Stok > 0)
                            {
                                variant.Stok = 0;
                                fiyatsizStokSifir++;
                            }
                        }

                        // Same title replacement as the full upload: a title equal to its value
                        // becomes '1. Varyant' or '2. Varyant'.
                        foreach (var variant in db.VaryantListesi)
                        {
                            if (variant.Baslik1 == variant.Deger1)
                            {
                                variant.Baslik1 = "1. Varyant";
                            }

                            if (variant.Baslik2 == variant.Deger2)
                            {
                                variant.Baslik2 = "2. Varyant";
                            }
                        }
                        #region kod_degistir
                        // =====================================================
                        // KOD PREFİX/SUFFIX + RASTGELE TYPE + VARYANTLARA UYGULA
                        // =====================================================
                        using (var codeSetCmd = new SQLiteCommand(@"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
  FROM kod_degistir_ayarlari
 WHERE platform=@pl AND magaza=@mz AND tedarikci=@td
 LIMIT 1", conn))
                        {
                            // Code settings are read for every product, with the same rules as in
                            // GonderAsync.
                            codeSetCmd.Parameters.AddWithValue("@pl", "Ptt Avm");
                            codeSetCmd.Parameters.AddWithValue("@mz", magazaKey);
                            codeSetCmd.Parameters.AddWithValue("@td", tedarikci);

                            using (var codeRdr = await codeSetCmd.ExecuteReaderAsync())
                            {
                                if (await codeRdr.ReadAsync())
                                {
                                    string onKod = (codeRdr["on_kod"]?.ToString() ?? "").Trim();
                                    string arkaKod = (codeRdr["arka_kod"]?.ToString() ?? "").Trim();
                                    string rndType = codeRdr["rastgele_barkod_tipi"]?.ToString();
                                    string varChange = codeRdr["varyant_barkod_degistir"]?.ToString();

                                    bool hasRandom = !string.IsNullOrWhiteSpace(rndType);
                                    bool hasPrefix = !string.IsNullOrWhiteSpace(onKod);
                                    bool hasSuffix = !string.IsNullOrWhiteSpace(arkaKod);
                                    bool applyToVariants = !string.IsNullOrWhiteSpace(varChange)
                                        && varChange.Equals("Evet", StringComparison.OrdinalIgnoreCase);

                                    // ANA ÜRÜN BARKODU
                                    if (hasRandom)
                                    {
                                        // gonderim defaults to false here, so only existing
                                        // mappings are used; a barcode without one stays unchanged
                                        // instead of getting a new code.
                                        string newCode = await LookupYeniKodAsync(conn, "Ptt Avm", magazaKey, tedarikci, db.Barkod);
                                        if (!string.IsNullOrWhiteSpace(newCode))
                                        {
                                            db.Barkod = newCode;
                                        }
                                    }
                                    else
                                    {
                                        bool hasAffix = hasPrefix || hasSuffix;
                                        if (hasAffix)
                                        {
                                            db.Barkod = (hasPrefix ? onKod : "") + db.Barkod + (hasSuffix ? arkaKod : "");
                                        }
                                    }

                                    // VARYANT BARKODLARI (SADECE VARYANT_BARKOD_DEGISTIR == Evet)
                                    if (applyToVariants && db.VaryantListesi != null && db.VaryantListesi.Count > 0)
                                    {
                                        foreach (var v in db.VaryantListesi)
                                        {
                                            string vb = v.Barkod ?? "";

                                            if (hasRandom)
                                            {
                                                string newVarCode = await LookupYeniKodAsync(conn, "Ptt Avm", magazaKey, tedarikci, vb);
                                                if (!string.IsNullOrWhiteSpace(newVarCode))
                                                {
                                                    v.Barkod = newVarCode;
                                                }
                                            }
                                            else
                                            {
                                                bool hasAffix = hasPrefix || hasSuffix;
                                                if (hasAffix)
                                                {
                                                    v.Barkod = (hasPrefix ? onKod : "") + vb + (hasSuffix ? arkaKod : "");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        #endregion

                        // DB -> İSTEK nesnesine çevir (kod prefix/suffix/rastgele sonrası)
                        var req = DbyeToStokFiyatIstek(db);
                        // Null means a variant product none of whose variants has a complete
                        // title/value pair; stock/price requests identify variants only by those
                        // pairs.
                        if (req == null)
                        {
                            TekUrun?.Neden(TekUrun.UrunKodu, "Stok", "Varyant başlıkları boş olduğu için PttAVM isteği oluşmadı; gönderilmez.");
                            continue;
                        }
                        // In single-product mode the request is queued only when
                        // PttTekUrunKalemleri reports a new line for the diagnostics table.
                        // tekKaynaklar holds each variant's barcode from before rewriting, matched
                        // by list position.
                        if (TekUrun == null || PttTekUrunKalemleri(db, tekKaynaklar))
                        {
                            istegeHazir.Add(req);
                            counters.AddedToQueue++;
                        }
                    }
                }

                if (fiyatsizStokSifir > 0)
                {
                    LogYaz($"[PTT-CHANGED] {magazaKey}/{tedarikci} → kâr oranı tanımlı olmayan ya da fiyatı 0 olan {fiyatsizStokSifir} ürünün stoğu 0 gönderilecek.\n");
                }

                if (istegeHazir.Any())
                {
                    // Set only when PttAVM accepted items, so a batch that is rejected in both
                    // rounds adds its full size to the not-processed count.
                    int partiAlinan = 0; // PttAVM'nin bu partiyi işleme aldığı son deneme sonucu

                    // Aynı istek 5 dakika içinde tekrar gelirse PttAVM reddediyor ("isteği ancak …").
                    // Bu durumda parti 5 dk sonra bir kez daha gönderilir.
                    for (int tur = 1; tur <= 2; tur++)
                    {
                        int maxDeneme = 3;
                        bool basarili = false;
                        int denemeSayisi = 0;
                        // Set only from an answered call; a batch that fails with exceptions in
                        // all attempts leaves it false and gets no second round.
                        bool reddedildi = false;

                        while (!basarili && denemeSayisi < maxDeneme)
                        {
                            denemeSayisi++;
                            var localClient = YeniPttIstemcisiOlustur();

                            try
                            {
                                var swBatch = Stopwatch.StartNew();

                                LogYaz($"[PTT-CHANGED][AUTH] Magaza={magazaKey} | Kullanici={kullaniciAdi} | Deneme={denemeSayisi}" +
                                       (tur > 1 ? " (5 dk sonraki tekrar)" : "") + "\n");

                                var result = await Task.Run(() => localClient.UpdateProductsStockPrice(istegeHazir.ToArray()));

                                localClient.Close(); // başarılıysa burada kapanır

                                swBatch.Stop();

                                // Any answer ends the attempt loop; when items were accepted the
                                // break below also ends the two-round loop.
                                int alindi = CevabiKaydet(result, counters.Batches, istegeHazir.Count);
                                basarili = true;

                                if (alindi > 0)
                                {
                                    partiAlinan = alindi;
                                    counters.ItemsSent += alindi;

                                    LogYaz($"[PTT-CHANGED][OK] Batch #{counters.Batches} işleme alındı. " +
                                           $"Adet={alindi}/{istegeHazir.Count}, Süre={swBatch.ElapsedMilliseconds}ms\n");
                                    break;
                                }

                                // 5 dakika reddi mi?
                                reddedildi = PttBesDakikaReddiMi(result);
                                LogYaz($"[PTT-CHANGED][RET] Batch #{counters.Batches} PttAVM tarafından işleme ALINMADI (0/{istegeHazir.Count} ürün){PttRetSebebi(result)}\n");
                            }
                            catch (Exception ex)
                            {
                                localClient.Abort(); // problem varsa abort

                                LogExceptionShort($"[PTT-CHANGED][HATA] Batch #{counters.Batches} | Deneme {denemeSayisi}/{maxDeneme} başarısız.", ex);

                                if (denemeSayisi < maxDeneme)
                                {
                                    int wait = denemeSayisi * 10000;
                                    LogYaz($"[PTT-CHANGED][BEKLEME] PTT Sunucusu meşgul. {wait / 1000} saniye bekleniyor...\n");
                                    await Task.Delay(wait);
                                }
                                else
                                {
                                    // A batch that fails all attempts is only logged here; this
                                    // method has no consecutive-failure stop and moves on to the
                                    // next slice.
                                    LogYaz($"[PTT-CHANGED][VAZGEÇİLDİ] Batch #{counters.Batches} atlanıyor!\n");
                                }
                            }
                        }

                        // 2. tur (5 dk beklemeli yeniden gönderim) yalnız PttAVM isteği 5 dakika kuralıyla reddettiyse yapılır
                        if (!reddedildi)
                            break;

                        // Only a five-minute rejection earns a second round, after
                        // PttTekrarBeklemesi (315 s). A second rejection leaves the batch unsent
                        // for this run.
                        if (tur == 1)
                        {
                            LogYaz($"[PTT-CHANGED][5 DK BEKLEME] Batch #{counters.Batches}: PttAVM aynı isteği 5 dakika dolmadan kabul etmiyor; " +
                                   $"{istegeHazir.Count} ürün 5 dk sonra BİR KEZ daha gönderilecek...\n");
                            await Task.Delay(PttTekrarBeklemesi);
                        }
                        else
                        {
                            LogYaz($"[PTT-CHANGED][ERTELENDİ] Batch #{counters.Batches}: 5 dk sonra da reddedildi; {istegeHazir.Count} ürün bu turda İŞLENMEDİ. " +
                                   $"Değişiklik kaydı durduğu sürece sonraki otomatik turda yeniden gönderilecek.\n");
                        }
                    }

                    counters.ItemsNotProcessed += istegeHazir.Count - partiAlinan;
                }

                offset += 1000;
                // Five seconds between slices, where the page-based methods pause half a second.
                await Task.Delay(5000); // parçalar arası 5 sn
            }

            Bitir();

            swAll.Stop();
            LogYaz("[PTT-CHANGED][ÖZET]\n" +
                   $"  Okunan ürün: {counters.TotalRead}\n" +
                   $"  Kuyruğa eklenen: {counters.AddedToQueue}\n" +
                   $"  PttAVM'nin işleme aldığı: {counters.ItemsSent}\n" +
                   $"  İşleme alınmayan (ret/hata): {counters.ItemsNotProcessed}\n" +
                   $"  Batch sayısı: {counters.Batches}\n" +
                   $"  Kâr oranı yok (stok 0, fiyat gönderilmedi): {counters.SkippedNoMargin}\n" +
                   $"  0 fiyatlı ürün (stok 0, fiyat gönderilmedi): {counters.PriceZero}\n" +
                   $"  Kâr oranı yok varyant (stok 0, fiyat gönderilmedi): {counters.VariantSkippedNoMargin}\n" +
                   $"  Toplam süre: {swAll.Elapsed}\n\n");
        }

        public async Task StokFiyatGuncelleTumAsync(string tedarikci)
        {
            // Sends stock/price updates for every product of the supplier, page by page, with
            // blacklist, critical stock, the margin chain and barcode rewriting. Code settings are
            // read once before the loop. A positive price without a margin rule skips the product,
            // while a zero price is still sent, with stock only. It also serves as the fallback
            // when a comparison cannot read the PttAVM listing.
            var swAll = Stopwatch.StartNew();
            var counters = new PttCounters();

            LogYaz("[PTT-GÜNCELLE][BAŞLA] MağazaKey=" + magazaKey +
                   ", Kullanıcı=" + kullaniciAdi +
                   ", Tedarikçi=" + tedarikci + "\n");

            // --- Kara liste ---
            var yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string klConnString = "Data Source=kara_liste.sqlite;Version=3;";
            using (var klConn = new SQLiteConnection(klConnString))
            {
                await klConn.OpenAsync();

                using var klCmd = klConn.CreateCommand();
                klCmd.CommandText =
                    @"SELECT urun_kodu 
              FROM kara_liste 
              WHERE platform = 'Ptt Avm' 
                AND magaza = @m 
                AND tedarikci = @t";
                klCmd.Parameters.AddWithValue("@m", magazaKey);
                klCmd.Parameters.AddWithValue("@t", tedarikci);

                using var klRdr = await klCmd.ExecuteReaderAsync();
                while (await klRdr.ReadAsync())
                {
                    string kod = klRdr["urun_kodu"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(kod))
                        yasakliKodlar.Add(kod.Trim());
                }
            }

            // --- SELECT ürünleri batch'ler ile topla ---
            int offset = 0;
            int ardArdaCokenParti = 0; // art arda gönderilemeyen parti sayısı; 2 olursa gönderim sonlandırılır

            // ⭐⭐ KOD PREFIX / SUFFIX / RASTGELE TYPE / RASTGELE KODLAR
            // -------------------------------------------------
            string onKod = "";
            string arkaKod = "";
            bool kodRandom = false;   // SADECE VARLIK KONTROLÜ
            bool kodVaryant = false;   // SADECE VARLIK KONTROLÜ

            // Read once for the whole run instead of per product; with no row all defaults stay,
            // so barcodes go out unchanged.
            using (var confConn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await confConn.OpenAsync();

                using (var codeSetCmd = new SQLiteCommand(@"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
  FROM kod_degistir_ayarlari
 WHERE platform='Ptt Avm' AND magaza=@mz AND tedarikci=@td
 LIMIT 1", confConn))
                {
                    codeSetCmd.Parameters.AddWithValue("@mz", magazaKey);
                    codeSetCmd.Parameters.AddWithValue("@td", tedarikci);

                    using (var cr = await codeSetCmd.ExecuteReaderAsync())
                    {
                        if (await cr.ReadAsync())
                        {
                            onKod = cr["on_kod"]?.ToString()?.Trim() ?? "";
                            arkaKod = cr["arka_kod"]?.ToString()?.Trim() ?? "";

                            // SADECE BURADA VARLIK KONTROLÜ
                            kodRandom = !string.IsNullOrWhiteSpace(cr["rastgele_barkod_tipi"]?.ToString());
                            // Unlike RastgeleGecisiYap, the value is not trimmed before the 'Evet'
                            // comparison.
                            kodVaryant = string.Equals(cr["varyant_barkod_degistir"]?.ToString(),
                                                       "Evet",
                                                       StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
            }

            while (true)
            {
                var batch = await Task.Run(() => UrunleriGetir(tedarikci, offset, 1000));
                if (batch.Count == 0) break;

                counters.Batches++;
                counters.TotalRead += batch.Count;
                LogYaz("[PTT-GÜNCELLE][BATCH] #" + counters.Batches +
                       " → " + batch.Count + " ürün hazırlanıyor (offset=" + offset + ")\n");

                var istegeHazir = new List<ProductStockPriceRequest>();

                using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    await conn.OpenAsync();

                    // KRİTİK STOK UYGULAMA (magaza + tedarikci bazli)
                    int kritikStok = await GetKritikStokMagazaTedarikciAsync(
                    conn,
                    "Ptt Avm",
                    magazaKey,
                    tedarikci?.Trim() ?? string.Empty
                    );
                    // The threshold was read once for this page, not per product.
                    foreach (var db in batch)
                    {
                        // Only the barcode is required here; a blank name does not stop a
                        // stock/price update.
                        if (string.IsNullOrWhiteSpace(db.Barkod))
                            continue;
                        // KARA LİSTE KONTROL
                        if (yasakliKodlar.Contains(db.Barkod))
                        {
                            // A blacklisted product reaches the price step with price 0, so it is
                            // counted as a zero-price product and sent with stock 0 and no price.
                            db.Stok = 0;
                            db.KDVli = 0;
                        }
                        if ((db.VaryantListesi != null) && (db.VaryantListesi.Count > 0))
                        {
                            foreach (var db_v in db.VaryantListesi)
                            {
                                if ((yasakliKodlar.Contains(db_v.Barkod)) || (yasakliKodlar.Contains(db.Barkod)))
                                {
                                    db_v.Stok = 0;
                                    db_v.Fiyat = 0;
                                }
                            }
                        }

                        // The threshold applies only when it is above 0, as in
                        // GonderChangedAllAsync.
                        if (kritikStok > 0)
                        {
                            if (db.VaryantListesi == null || db.VaryantListesi.Count == 0)
                            {
                                if (db.Stok <= kritikStok)
                                    db.Stok = 0;
                            }
                            else
                            {
                                foreach (var variant in db.VaryantListesi)
                                {
                                    if (variant.Stok <= kritikStok)
                                        variant.Stok = 0;
                                }
                            }
                        }

                        // ------------------ FİYAT ------------------


                        decimal baseGross = db.KDVli;

                        // A positive price without a margin rule skips the whole product, variants
                        // included, so no request is sent for it.
                        if (baseGross > 0)
                        {
                            decimal? newGross = await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "kategori", db.KategoriYolu, baseGross)
                                             ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "marka", db.Marka, baseGross)
                                             ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "tip", "Aralıklı", baseGross)
                                             ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "tip", "Sabit", baseGross);

                            if (!newGross.HasValue)
                            {
                                // Bu ürüne uyan bir kâr oranı karar zincirinin hiçbir aşamasında bulunmadı: gönderilmez, hata olarak sayılır
                                counters.SkippedNoMargin++;
                                continue;
                            }

                            db.KDVli = newGross.Value;
                        }
                        else
                        {
                            // Zero-price products are counted but still sent; DbyeToStokFiyatIstek
                            // leaves their price null and sends only the stock.
                            counters.PriceZero++;
                        }

                        foreach (var variant in db.VaryantListesi)
                        {
                            if (variant.Fiyat > 0)
                            {
                                decimal? newVariantGross = await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "kategori", db.KategoriYolu, variant.Fiyat)
                                                        ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "marka", db.Marka, variant.Fiyat)
                                                        ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "tip", "Aralıklı", variant.Fiyat)
                                                        ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "tip", "Sabit", variant.Fiyat);

                                // A variant without a rule gets price 0; its stock is not touched
                                // here, and DbyeToStokFiyatIstek then sends it without a price
                                // offset.
                                if (!newVariantGross.HasValue)
                                {
                                    counters.VariantSkippedNoMargin++;
                                    variant.Fiyat = 0;
                                    continue;
                                }

                                variant.Fiyat = newVariantGross.Value;
                            }
                        }

                        foreach (var variant in db.VaryantListesi)
                        {
                            if (variant.Baslik1 == variant.Deger1)
                            {
                                variant.Baslik1 = "1. Varyant";
                            }

                            if (variant.Baslik2 == variant.Deger2)
                            {
                                variant.Baslik2 = "2. Varyant";
                            }
                        }

                        // ⭐⭐ KOD DİNAMİĞİ UYGULAMA (INLINE VERSİYON)
                        // -------------------------------------------------

                        // ------------------ RASTGELE VARSA DB'DEN AL ------------------
                        if (kodRandom)
                        {
                            // The lookup runs per product with gonderim false, so only barcodes
                            // that already have a mapping change.
                            string newCode = await LookupYeniKodAsync(conn, "Ptt Avm", magazaKey, tedarikci, db.Barkod);
                            if (!string.IsNullOrWhiteSpace(newCode))
                                db.Barkod = newCode;
                        }
                        // ------------------ RASTGELE YOKSA PREFIX/SUFFIX UYGULA ------------------
                        else
                        {
                            // Plain concatenation; the empty defaults make the condition false
                            // when the settings row is missing.
                            if (onKod.Length > 0 || arkaKod.Length > 0)
                                db.Barkod = onKod + db.Barkod + arkaKod;
                        }

                        // ------------------ VARYANT BARKODLARI ------------------
                        if (kodVaryant && db.VaryantListesi != null)
                        {
                            // Variant barcodes follow the same rule as the parent, only when the
                            // settings say 'Evet'.
                            foreach (var v in db.VaryantListesi)
                            {
                                string vb = v.Barkod ?? "";

                                // RASTGELE VARSA VARYANT KODUNU DB'DEN AL
                                if (kodRandom)
                                {
                                    string newVarCode = await LookupYeniKodAsync(conn, "Ptt Avm", magazaKey, tedarikci, vb);
                                    if (!string.IsNullOrWhiteSpace(newVarCode))
                                        v.Barkod = newVarCode;
                                }
                                // RASTGELE YOKSA PREFIX/SUFFIX UYGULA
                                else
                                {
                                    if (onKod.Length > 0 || arkaKod.Length > 0)
                                        v.Barkod = onKod + vb + arkaKod;
                                }
                            }
                        }

                        // A null request (variant product with no usable pair) is skipped without
                        // counting it.
                        var req = DbyeToStokFiyatIstek(db);
                        if (req != null)
                        {
                            istegeHazir.Add(req);
                            counters.AddedToQueue++;
                        }
                    } // foreach db
                } // SQLite conn

                // --- GÖNDERİM ---
                if (istegeHazir.Any())
                {
                    int maxDeneme = 3;
                    bool basarili = false;
                    int denemeSayisi = 0;
                    int partiAlinan = 0; // PttAVM'nin bu partiyi işleme aldığı son deneme sonucu

                    while (!basarili && denemeSayisi < maxDeneme)
                    {
                        denemeSayisi++;
                        // A new client per attempt, as in the other send loops.
                        var localClient = YeniPttIstemcisiOlustur();

                        try
                        {
                            var swBatch = Stopwatch.StartNew();

                            LogYaz("[PTT-GÜNCELLE][CALL] UpdateProductsStockPrice → " + istegeHazir.Count +
                                   " ürün (deneme " + denemeSayisi + ")\n");

                            var result = await Task.Run(() =>
                                localClient.UpdateProductsStockPrice(istegeHazir.ToArray()));

                            localClient.Close();

                            swBatch.Stop();

                            // An answer resets the consecutive-failure counter even when it
                            // accepted nothing, and the batch is not retried.
                            int alindi = CevabiKaydet(result, counters.Batches, istegeHazir.Count);
                            partiAlinan = alindi;
                            counters.ItemsSent += alindi;

                            ardArdaCokenParti = 0;
                            basarili = true;

                            if (alindi > 0)
                                LogYaz("[PTT-GÜNCELLE][OK] Batch #" + counters.Batches +
                                       " işleme alındı. Adet=" + alindi + "/" + istegeHazir.Count +
                                       ", Süre=" + swBatch.ElapsedMilliseconds + "ms\n");
                            else
                                LogYaz($"[PTT-GÜNCELLE][RET] Batch #{counters.Batches} PttAVM tarafından işleme ALINMADI (0/{istegeHazir.Count} ürün){PttRetSebebi(result)}\n");
                        }
                        catch (Exception ex)
                        {
                            localClient.Abort();

                            LogExceptionShort($"[PTT-GÜNCELLE][HATA] Batch #{counters.Batches} | Deneme {denemeSayisi}/{maxDeneme} başarısız.", ex);

                            if (denemeSayisi < maxDeneme)
                            {
                                // Waits 10 s after the first failure and 20 s after the second.
                                int wait = denemeSayisi * 10000;
                                LogYaz("[PTT-GÜNCELLE][BEKLEME] " + (wait / 1000) + " sn sonra tekrar denenecek...\n");
                                await Task.Delay(wait);
                            }
                            else
                            {
                                // bu partiyi gönderemezsek diğeriyle devam
                                ardArdaCokenParti++;
                                LogYaz($"[PTT-GÜNCELLE][PARTİ ATLANDI] Batch #{counters.Batches} gönderilemedi; sıradakine geçiliyor.\n");
                                // Art arda iki parti gönderilemezse gönderim durdurulur.
                                if (ardArdaCokenParti >= 2)
                                {
                                    // The exception leaves this method before Bitir and the
                                    // summary. In the comparison fallback, the per-supplier catch
                                    // logs it and moves on to the next supplier.
                                    LogYaz("[PTT-GÜNCELLE][SİSTEM ÇÖKMESİ] Art arda 2 parti çöktü — PTT yanıt vermiyor!\n");
                                    throw new InvalidOperationException("PTT_COKTU");
                                }
                            }
                        }
                    }

                    // Adds the part of the batch that PttAVM did not take, or the whole batch when
                    // every attempt failed.
                    counters.ItemsNotProcessed += istegeHazir.Count - partiAlinan;
                }

                offset += 1000;
                await Task.Delay(500);
            } // while true

            // =======================================================
            // ÖZET
            // =======================================================
            Bitir();

            swAll.Stop();
            LogYaz("[PTT-GÜNCELLE][ÖZET]\n" +
                   $"  Okunan ürün: {counters.TotalRead}\n" +
                   $"  Kuyruğa eklenen: {counters.AddedToQueue}\n" +
                   $"  PttAVM'nin işleme aldığı: {counters.ItemsSent}\n" +
                   $"  İşleme alınmayan (ret/hata): {counters.ItemsNotProcessed}\n" +
                   $"  Batch sayısı: {counters.Batches}\n" +
                   $"  Atlanan (kar oranı yok): {counters.SkippedNoMargin}\n" +
                   $"  0 fiyatlı ürün: {counters.PriceZero}\n" +
                   $"  Atlanan varyant (kar oranı yok): {counters.VariantSkippedNoMargin}\n" +
                   $"  Toplam süre: {swAll.Elapsed}\n");
        }

        // Tek ürün modunda gönderilecek stok/fiyat kalemlerini tanı tablosuna yazar; yeni kalem eklendiyse true döner.
        private bool PttTekUrunKalemleri(DbProduct db, List<string> kaynaklar)
        {
            // Registers each stock and price line of the single product with TekUrun and reports
            // whether any of those calls returned true. Prices are registered only when positive;
            // otherwise a reason is recorded unless one already exists under the same key.
            bool eklendi = false;
            if (TekUrun.StokEkle(db.Barkod, TekUrun.UrunKodu, db.Stok))
                eklendi = true;

            // The parent price checked here is the adjusted one, or 0 when it was blacklisted or
            // priceless.
            if (db.KDVli > 0)
            {
                if (TekUrun.FiyatEkle(db.Barkod, TekUrun.UrunKodu, db.KDVli, (decimal?)null))
                    eklendi = true;
            }
            else if (!TekUrun.Nedenler.ContainsKey(TekUrunKancasi.Anahtar(TekUrun.UrunKodu, "Fiyat")))
            {
                TekUrun.Neden(TekUrun.UrunKodu, "Fiyat", "Tedarikçi fiyatı 0 ya da boş; fiyat gönderilmez.");
            }

            if (db.VaryantListesi != null)
            {
                for (int i = 0; i < db.VaryantListesi.Count; i++)
                {
                    var v = db.VaryantListesi[i];
                    // kaynak is the variant's barcode from before rewriting when the list has an
                    // entry at position i, so diagnostics stay keyed by the supplier's code;
                    // otherwise the current barcode is used.
                    string kaynak = kaynaklar != null && i < kaynaklar.Count ? kaynaklar[i] : v.Barkod;

                    if (TekUrun.StokEkle(v.Barkod, kaynak, v.Stok))
                        eklendi = true;

                    if (v.Fiyat > 0)
                    {
                        if (TekUrun.FiyatEkle(v.Barkod, kaynak, v.Fiyat, (decimal?)null))
                            eklendi = true;
                    }
                    else if (!TekUrun.Nedenler.ContainsKey(TekUrunKancasi.Anahtar(kaynak, "Fiyat")))
                    {
                        TekUrun.Neden(kaynak, "Fiyat", "Varyant fiyatı 0 ya da kâr oranı yok; PttAVM'ye varyant fiyatı gönderilmez, varyantın stoğu 0 gider.");
                    }
                }
            }

            return eklendi;
        }

        public async Task<StokKontrolDetay> BarkodKontrolAsync(string barkod)
        {
            // One-off barcode lookup on its own client: the client is closed after success, and
            // aborted before the exception is rethrown.
            var istemci = YeniPttIstemcisiOlustur();
            try
            {
                var sonuc = await Task.Run(() => istemci.BarkodKontrol(barkod));
                istemci.Close();
                return sonuc;
            }
            catch
            {
                istemci.Abort();
                throw;
            }
        }

        public async Task<ProductsTrackingResult> TakipSonucuAsync(string trackingId)
        {
            // One-off tracking query on its own client, with the same close-or-abort handling as
            // BarkodKontrolAsync.
            var istemci = YeniPttIstemcisiOlustur();
            try
            {
                var sonuc = await Task.Run(() => istemci.GetProductsTrackingResult(trackingId));
                istemci.Close();
                return sonuc;
            }
            catch
            {
                istemci.Abort();
                throw;
            }
        }

        private ProductStockPriceRequest DbyeToStokFiyatIstek(DbProduct db)
        {
            // Builds the UpdateProductsStockPrice request. The parent price is sent only when
            // positive and is null otherwise, so the update carries stock without a price; the
            // stock is always set.
            var istek = new ProductStockPriceRequest
            {
                Barcode = db.Barkod,
                // fiyat sadece pozitifse gönderilir
                PriceWithVAT = db.KDVli > 0 ? db.KDVli : (decimal?)null,

                // Üst ürünün stoğu
                Quantity = db.Stok
            };

            // Variants are identified by their title/value pairs, not by barcode, since Variant2
            // gets no barcode here; a variant with no complete pair is dropped.
            if (db.VaryantListesi != null && db.VaryantListesi.Count > 0)
            {
                var variantList = new List<Variant2>();

                foreach (var v in db.VaryantListesi)
                {
                    var attrs = new List<Attribute>();

                    // Başlık: başlık 1
                    if (!string.IsNullOrWhiteSpace(v.Baslik1) && !string.IsNullOrWhiteSpace(v.Deger1))
                    {
                        attrs.Add(new Attribute
                        {
                            Definition = v.Baslik1,
                            Value = v.Deger1
                        });
                    }

                    // Başlık: başlık 2
                    if (!string.IsNullOrWhiteSpace(v.Baslik2) && !string.IsNullOrWhiteSpace(v.Deger2))
                    {
                        attrs.Add(new Attribute
                        {
                            Definition = v.Baslik2,
                            Value = v.Deger2
                        });
                    }

                    // Boş varyantları göndermiyorum
                    if (attrs.Count == 0) continue;

                    // PttAVM kuralı: varyant fiyatı = varyantın KDV'li fiyatı - ana ürünün KDV'li fiyatı (NEGATİF olabilir)
                    var newVariant = new Variant2
                    {
                        Attributes = attrs.ToArray(),
                        Quantity = v.Stok,
                        Price = v.Fiyat > 0 ? (decimal?)(v.Fiyat - db.KDVli) : null
                    };


                    // The offset is sent only for a positive variant price: with parent 125 and
                    // variant 110 it is -15, and when the parent price is 0 the offset equals the
                    // full variant price.
                    variantList.Add(newVariant);
                }

                // Varyantlı ürünün hiçbir varyantında tanımlı alan yoksa istek oluşturulmaz.
                if (variantList.Count == 0)
                    return null;

                // Variants are attached only when at least one survived; a product without
                // variants sends only its own stock and price.
                istek.Variants = variantList.ToArray();
            }

            return istek;
        }

        // =====================================================
        // PttAVM cevap yardımcıları
        // =====================================================

        /// <summary>PttAVM aynı isteği 5 dakika dolmadan reddettiyse true döner.</summary>
        private static bool PttBesDakikaReddiMi(ProductsUpdateResult cevap)
        {
            // Recognises the five-minute rejection by text in Message; either phrase, matched
            // ignoring case, counts. A null response or empty message returns false.
            string m = cevap?.Message ?? "";
            return m.IndexOf("5 dakika", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("isteği ancak", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        private static string PttRetSebebi(ProductsUpdateResult cevap)
        {
            // Suffix for log lines: a fixed note for a null response, the server message after a
            // dash, or nothing.
            if (cevap == null) return " — sunucu boş cevap döndü";
            if (!string.IsNullOrWhiteSpace(cevap.Message)) return " — " + cevap.Message;
            return "";
        }

        /// <summary>
        /// UpdateProductsV3/UpdateProductsStockPrice cevabını günlüğe yazar, takip kimliğini saklar
        /// ve PttAVM'nin işleme aldığı ürün adedini döndürür.
        /// </summary>
        private int CevabiKaydet(ProductsUpdateResult cevap, int batchNo, int gonderilen)
        {
            // A null response counts as 0 accepted, queues nothing for tracking and records a 0
            // status in single-product mode.
            if (cevap == null)
            {
                TekUrun?.Yanit("[PTT]", 0, "sunucu boş cevap döndü");
                LogYaz($"[PTT][CEVAP] Batch #{batchNo}: sunucu BOŞ cevap döndü!\n");
                return 0;
            }
            LogYaz($"[PTT][CEVAP] Batch #{batchNo}: Success={cevap.Success}"
                 + $", işleme alınan={cevap.CountOfProductsToBeProcessed}/{gonderilen}"
                 + (string.IsNullOrWhiteSpace(cevap.Message) ? "" : $", Mesaj: {cevap.Message}")
                 + (string.IsNullOrWhiteSpace(cevap.TrackingId)
                    ? ", TAKİP ID YOK!" : $", TrackingId={cevap.TrackingId}") + "\n");

            // In single-product mode the TrackingId and a short status line go to TekUrun; 200 is
            // recorded for Success and 0 otherwise.
            if (TekUrun != null)
            {
                // Success yalnız isteğin kuyruğa alındığını gösterir.
                // Asıl doğrulama (PttAVM'nin gerçekte ne yaptığı) TrackingId ile kuyruk sorgusuyla yapılır.
                TekUrun.Kimlik(cevap.TrackingId);
                TekUrun.Yanit("[PTT]", cevap.Success ? 200 : 0,
                    "Success=" + cevap.Success
                    + ", işleme alınan=" + cevap.CountOfProductsToBeProcessed
                    + (string.IsNullOrWhiteSpace(cevap.Message) ? "" : ", Mesaj: " + cevap.Message));
            }

            // Tracking IDs are queued whether or not Success is true, so a rejected batch that
            // still got an ID is polled later.
            if (!string.IsNullOrWhiteSpace(cevap.TrackingId))
                _bekleyenTakipler.Add(new BekleyenPttTakip
                {
                    TrackingId = cevap.TrackingId,
                    GonderilenAdet = gonderilen,
                    BatchNo = batchNo
                });

            if (!cevap.Success || cevap.CountOfProductsToBeProcessed <= 0)
                return 0;

            // Capped at the batch size: an answer of 1200 for 1000 sent returns 1000.
            return Math.Min(cevap.CountOfProductsToBeProcessed, gonderilen);
        }

        /// <summary>İŞLEMİN GERÇEK DURUMUNU SORGULAR</summary>
        private async Task TakipSonuclariniYoklaAsync()
        {
            // Polls each queued tracking ID in turn, waiting while PttAVM still has products
            // waiting or in progress, then logs flagged products and, in single-product mode, adds
            // rows to TekUrunSonuclari. The queue is cleared at the end, whatever the outcome.
            if (_bekleyenTakipler.Count == 0)
            {
                LogYaz("[PTT][TAKİP] Yoklanacak takip kaydı yok (TrackingId hiç dönmedi).\n");
                return;
            }

            LogYaz($"[PTT][TAKİP] {_bekleyenTakipler.Count} partinin kuyruk sonucu sorgulanıyor...\n");
            bool tekModSonuc = !string.IsNullOrWhiteSpace(TekUrunKodu);
            // Tek ürün modunda bekleme daha uzun sürer.
            bool tekMod = !string.IsNullOrWhiteSpace(TekUrunKodu);
            // Batch mode waits 15, 30 and 60 s and then reports whatever state it has.
            // Single-product mode uses 15, 30, 60, 120 and 300 s, and after that keeps repeating
            // 300 s until nothing is waiting.
            int[] beklemeSn = tekMod
                ? new[] { 15, 30, 60, 120, 300 }
                : new[] { 15, 30, 60 };
            foreach (var takip in _bekleyenTakipler)
            {
                // deneme counts the polls for this ID and picks the wait; every exit is a break.
                for (int deneme = 0; ; deneme++)
                {
                    try
                    {
                        // Each poll uses its own client: closed after success, aborted and
                        // rethrown on error so the outer catch can schedule the next poll.
                        var istemci = YeniPttIstemcisiOlustur();
                        ProductsTrackingResult sonuc;
                        try
                        {
                            sonuc = await Task.Run(() => istemci.GetProductsTrackingResult(takip.TrackingId));
                            istemci.Close();
                        }
                        catch { istemci.Abort(); throw; }

                        var det = sonuc?.ProductsSubTrackingResult;
                        string durum = sonuc?.Status ?? "?";
                        // Hâlâ sırada/işlemde ürün varsa bekleyip tekrar sorgula
                        if (det != null && (det.CountOfInProgressProducts > 0 || det.CountOfWaitingProducts > 0)
                            && (tekMod || deneme < beklemeSn.Length))
                        {
                            // The index is clamped to the last entry: in single-product mode the
                            // seventh poll (deneme 6) waits 300 s; in batch mode the third poll
                            // waits 60 s.
                            int bekle = beklemeSn[Math.Min(deneme, beklemeSn.Length - 1)];
                            LogYaz($"[PTT][TAKİP] Batch #{takip.BatchNo} PttAVM'ye İLETİLDİ, sonuç BEKLENİYOR "
                                 + $"({det.CountOfCompletedProducts} bitti, "
                                 + $"{det.CountOfWaitingProducts + det.CountOfInProgressProducts} sırada) — "
                                 + $"{PttSure(bekle)} sonra tekrar sorgulanacak...\n");
                            await Task.Delay(bekle * 1000);
                            continue;
                        }

                        // Without details the real outcome is unknown; the status alone is logged
                        // and, in single-product mode, recorded with the TrackingId.
                        if (det == null)
                        {
                            LogYaz($"[PTT][TAKİP] Batch #{takip.BatchNo} ({takip.TrackingId}): durum={durum}, ayrıntı gelmedi.\n");
                            // Ayrıntı gelmeyince kuyruğun gerçek sonucu bilinmiyor.
                            if (tekModSonuc)
                                TekUrunSonuclari.Add(Tuple.Create(TekUrunKodu,
                                    durum ?? "?", "kuyruk yanıtında ayrıntı gelmedi (TrackingId: " + takip.TrackingId + ")"));
                            break;
                        }

                        LogYaz($"[PTT][TAKİP] Batch #{takip.BatchNo}: toplam={det.CountOfTotalProducts}, "
                             + $"tamamlanan={det.CountOfCompletedProducts}, İPTAL={det.CountOfCancelledProducts}, "
                             + $"hâlâ sırada={det.CountOfWaitingProducts + det.CountOfInProgressProducts} (durum={durum})\n");

                        // Counts the products reported below, to cap the list and to tell a clean
                        // batch from one with problems.
                        int sorunlu = 0;
                        if (det.ProductBasedInfos != null)
                            foreach (var p in det.ProductBasedInfos)
                            {
                                if (p == null) continue;
                                // FailureReasons olan ya da durumu Completed/Success olmayan ürünler raporlanır;
                                // Completed/Success durumundakilerde FailureReasons yalnız uyarıdır.
                                if ((p.FailureReasons != null && p.FailureReasons.Length > 0)
                                    || (!string.IsNullOrWhiteSpace(p.Status)
                                        && !p.Status.Equals("Completed", StringComparison.OrdinalIgnoreCase)
                                        && !p.Status.Equals("Success", StringComparison.OrdinalIgnoreCase)))
                                {
                                    // The message prefers the joined FailureReasons, such as 'A |
                                    // B', and falls back to the product's Message.
                                    string mesaj = p.FailureReasons != null && p.FailureReasons.Length > 0
                                        ? string.Join(" | ", p.FailureReasons) : (p.Message ?? "");
                                    // Completed or Success with reasons is only a warning: the
                                    // product exists on PttAVM. When the warning mentions 'marka',
                                    // the single-product row adds a hint about the brand mapping
                                    // screen.
                                    if (!string.IsNullOrWhiteSpace(p.Status)
                                        && (p.Status.Equals("Completed", StringComparison.OrdinalIgnoreCase) ||
                                            p.Status.Equals("Success", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        // Ürün oluştu, yalnız uyarı var
                                        LogYaz("[PTT][UYARI] " + p.Barcode + " → Ürün OLUŞTU, ancak PttAVM şu uyarıyı verdi: " + mesaj + "\n");
                                        if (tekModSonuc)
                                            TekUrunSonuclari.Add(Tuple.Create(
                                                p.Barcode ?? "?", "OLUŞTU (uyarı var)",
                                                "Ürün PttAVM'de oluştu. Uyarı: " + mesaj
                                                + (mesaj != null && mesaj.IndexOf("marka", StringComparison.OrdinalIgnoreCase) >= 0
                                                    ? " — ürün markasız listelenmiş olabilir; Marka Eşleştirme ekranından markayı düzeltip tekrar gönderebilirsiniz."
                                                    : "")));
                                    }
                                    else
                                    {
                                        // Başarısız ürün
                                        LogYaz("[PTT][RED] " + p.Barcode + " → " + p.Status + " " + mesaj + "\n");
                                        if (tekModSonuc)
                                            TekUrunSonuclari.Add(Tuple.Create(p.Barcode ?? "?", p.Status ?? "RED", mesaj ?? ""));
                                    }
                                    // Only 200 flagged products are listed per batch; the rest are
                                    // summed up in one line.
                                    if (++sorunlu >= 200) { LogYaz("[PTT][RED] ...devamı kısaltıldı (200'den fazla sorunlu ürün).\n"); break; }
                                }
                            }

                        // A clean batch counts as created only when nothing was cancelled and at
                        // least one product completed; otherwise the row shows the status and the
                        // raw counts.
                        if (sorunlu == 0)
                        {
                            LogYaz($"[PTT][TAKİP] Batch #{takip.BatchNo}: sorunlu ürün bildirilmedi.\n");
                            if (tekModSonuc)
                            {
                                // Hiçbir ürün iptal olmadıysa ve tamamlanan varsa ürün oluşmuştur.
                                bool basariliOlustu = det.CountOfCancelledProducts == 0 && det.CountOfCompletedProducts > 0;
                                TekUrunSonuclari.Add(Tuple.Create(
                                    TekUrunKodu,
                                    basariliOlustu ? "OLUŞTU" : (string.IsNullOrWhiteSpace(durum) ? "COMPLETED" : durum),
                                    basariliOlustu
                                        ? "Ürün PttAVM'de sorunsuz oluştu."
                                        : $"toplam={det.CountOfTotalProducts}, tamamlanan={det.CountOfCompletedProducts}, iptal={det.CountOfCancelledProducts}"));
                            }
                        }
                        break; // cevaplandı, bu takip biter

                    }
                    catch (Exception ex)
                    {
                        // A poll error is retried with the same waits, in batch mode at most three
                        // times and in single-product mode without a limit.
                        if (tekMod || deneme < beklemeSn.Length)
                        {
                            await Task.Delay(beklemeSn[Math.Min(deneme, beklemeSn.Length - 1)] * 1000);
                            continue;
                        }
                        LogYaz($"[PTT][TAKİP HATA] Batch #{takip.BatchNo} ({takip.TrackingId}): {ex.Message}\n");
                    }
                    // Reached only after a poll error gave up; that error is logged above and the
                    // next tracking ID follows.
                    break;
                }
            }

            _bekleyenTakipler.Clear();
        }
        private static string PttSure(int sn)
        {
            // Whole minutes from 60 s up, using integer division: 300 gives '5 dk', 90 gives '1
            // dk', and 30 gives '30 sn'.
            return sn < 60 ? sn + " sn" : (sn / 60) + " dk";
        }

        /// <summary>
        /// Her çağrı için kimlik bilgileri ayarlanmış yeni bir PttAVM istemcisi oluşturur.
        /// </summary>
        private ServiceClient YeniPttIstemcisiOlustur()
        {
            // Same binding limits and timeouts as Baslat. The caller owns the client and must
            // Close it after success or Abort it after an error.
            var istemci = new ServiceClient();
            if (istemci.Endpoint.Binding is BasicHttpBinding basicHttpBinding)
            {
                basicHttpBinding.MaxReceivedMessageSize = 20000000;
                basicHttpBinding.MaxBufferSize = 20000000;
                basicHttpBinding.SendTimeout = TimeSpan.FromMinutes(5);
                basicHttpBinding.ReceiveTimeout = TimeSpan.FromMinutes(5);
            }
            istemci.ClientCredentials.UserName.UserName = kullaniciAdi;
            istemci.ClientCredentials.UserName.Password = sifre;
            return istemci;
        }

        private void LogExceptionShort(string prefix, Exception ex)
        {
            try
            {
                // Turns an exception into one short reason line, without a stack trace, for the
                // log box and ptt_hata_log.txt.
                string mesaj = "Bilinmeyen hata";

                // For message-security errors the innermost exception's message is searched for
                // the server's invalid-credentials text; any other security error becomes a
                // generic line.
                if (ex is System.ServiceModel.Security.MessageSecurityException msgSecEx)
                {
                    var inner = msgSecEx.GetBaseException();
                    string detail = inner != null ? inner.Message : ex.Message;

                    if (!string.IsNullOrWhiteSpace(detail) &&
                        (detail.IndexOf("Geçersiz kullanıcı adı veya şifre", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        mesaj = "Kullanıcı adı / şifre hatalı veya mağaza pasif.";
                    }
                    else
                    {
                        mesaj = "Servis güvenlik hatası.";
                    }
                }
                else if (ex is CommunicationObjectFaultedException)
                {
                    // A channel in the Faulted state cannot be used again; the send loops
                    // therefore build a new client for the next attempt.
                    mesaj = "Servis kanalı bozuldu (Faulted). Yeniden bağlantı gerekir.";
                }
                else if (ex is FaultException)
                {
                    // SOAP faults get the same credentials text check on their own message.
                    string detail = ex.Message;

                    if (!string.IsNullOrWhiteSpace(detail) &&
                        (detail.IndexOf("Geçersiz kullanıcı adı veya şifre", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        mesaj = "Kullanıcı adı / şifre hatalı veya mağaza pasif.";
                    }
                    else
                    {
                        mesaj = "Servis hata döndürdü.";
                    }
                }
                else
                {
                    // Any other exception, such as a timeout, keeps its own message.
                    mesaj = ex.Message;
                }

                string satir = prefix + " | Sebep: " + mesaj;
                LogYaz(satir + Environment.NewLine);
                LogDosyayaYaz(satir);
            }
            catch
            {
                // log yazmada sıkıntı varsa sessiz geç
            }
        }

        /// <summary>
        /// Maps an original code to the code sent to PttAVM. Before the supplier's random switch is
        /// done it reads the mapping table on the caller's open connection; afterwards it reads
        /// pttavm.sqlite, and only when gonderim is true does it ask
        /// RastgeleBarkodServisi.EksikseUret for a missing code. The result is trimmed or null, and
        /// callers keep the old code when it is blank.
        /// </summary>
        private async Task<string> LookupYeniKodAsync(
     SQLiteConnection openConn,
     string platform,
     string magaza,
     string tedarikci,
     string oldCode,
     bool gonderim = false,
     bool varyant = false)
        {
            // Rastgele barkod geçişi hazır değilse kodlar açık bağlantıdaki tablodan okunur.
            if (!await RastgeleGecisHazirAsync(tedarikci))
            {
                // Lookup on the caller's connection to opencartdb.sqlite; this path never creates
                // a code.
                using var cmd = new SQLiteCommand(@"
        SELECT yeni_urun_kodu
          FROM yeni_urun_kodlari
         WHERE platform  = @p
           AND magaza    = @m
           AND tedarikci = @t
           AND urun_kodu = @u
         LIMIT 1", openConn);
                cmd.Parameters.AddWithValue("@p", platform);
                cmd.Parameters.AddWithValue("@m", magaza);
                cmd.Parameters.AddWithValue("@t", tedarikci);
                cmd.Parameters.AddWithValue("@u", oldCode);

                return (await cmd.ExecuteScalarAsync())?.ToString()?.Trim();
            }

            // A separate connection per lookup to pttavm.sqlite; WAL mode with a 60 s busy timeout
            // lets the read wait out a concurrent writer.
            using (SQLiteConnection pttConn = new SQLiteConnection(PttKodBaglantisi))
            {
                await pttConn.OpenAsync();
                using var cmd2 = new SQLiteCommand(@"
        SELECT yeni_urun_kodu
          FROM yeni_urun_kodlari
         WHERE platform  = @p
           AND magaza    = @m
           AND tedarikci = @t
           AND urun_kodu = @u
         LIMIT 1", pttConn);
                cmd2.Parameters.AddWithValue("@p", platform);
                cmd2.Parameters.AddWithValue("@m", magaza);
                cmd2.Parameters.AddWithValue("@t", tedarikci);
                cmd2.Parameters.AddWithValue("@u", oldCode);

                string newCode = (await cmd2.ExecuteScalarAsync())?.ToString()?.Trim();

                // Only GonderAsync passes gonderim as true, so the stock/price paths never create
                // new codes.
                if (string.IsNullOrWhiteSpace(newCode) && gonderim)
                {
                    newCode = Opencart_Pazaryeri_Entegrasyonu.Services.RastgeleBarkodServisi.EksikseUret(
                        platform, magaza, tedarikci, oldCode, varyant);
                }

                return newCode;
            }
        }
        /// <summary>
        /// Rastgele barkoda geçiş tedarikçi başına bir kez denenir; sonuç bu nesne ömrünce saklanır.
        /// </summary>
        private async Task<bool> RastgeleGecisHazirAsync(string tedarikci)
        {
            // A null supplier shares the empty-string key.
            string ted = tedarikci ?? string.Empty;

            await _rastgeleGecisKilidi.WaitAsync();
            try
            {
                // The result is cached per supplier for this instance's lifetime, including false,
                // so a failed switch is not tried again until a new instance is created.
                if (_rastgeleGecis.TryGetValue(ted, out var hazir))
                    return hazir;

                // The switch does blocking database and service work, so it runs on the thread
                // pool while the semaphore stays held.
                hazir = await Task.Run(() => RastgeleGecisiYap(ted));
                _rastgeleGecis[ted] = hazir;
                return hazir;
            }
            finally
            {
                _rastgeleGecisKilidi.Release();
            }
        }
        private bool RastgeleGecisiYap(string tedarikci)
        {
            // Switches a supplier to random barcodes once per store. It records which of the
            // supplier's codes already have PttAVM listings and maps each of them to itself, so
            // those listings keep their barcode, then marks the switch as done. Any error returns
            // false and leaves barcodes as they were.
            try
            {
                using (var pc = new SQLiteConnection(PttKodBaglantisi))
                {
                    pc.Open();
                    // Creates both tables if they are missing. The mapping table's primary key
                    // lets each original code map to only one new code per platform, store and
                    // supplier.
                    using (var kur = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS yeni_urun_kodlari (
    platform TEXT, magaza TEXT, tedarikci TEXT,
    urun_kodu TEXT, yeni_urun_kodu TEXT,
    PRIMARY KEY (platform, magaza, tedarikci, urun_kodu));
CREATE TABLE IF NOT EXISTS ptt_rastgele_gecis (
    magaza TEXT NOT NULL,
    tedarikci TEXT NOT NULL,
    tarih TEXT NOT NULL,
    ptt_urun_sayisi INTEGER NOT NULL,
    korunan INTEGER NOT NULL,
    PRIMARY KEY (magaza, tedarikci));", pc))
                        kur.ExecuteNonQuery();
                    using (var kontrol = new SQLiteCommand(
                        "SELECT COUNT(*) FROM ptt_rastgele_gecis WHERE magaza=@m AND tedarikci=@t;", pc))
                    {
                        kontrol.Parameters.AddWithValue("@m", magazaKey);
                        kontrol.Parameters.AddWithValue("@t", tedarikci);
                        // A switch record for this store and supplier means the switch was already
                        // done, in this run or an earlier one.
                        if (Convert.ToInt64(kontrol.ExecuteScalar()) > 0)
                            return true;
                    }
                }

                string tip = "";
                bool kodVaryant = false;
                var tedarikciKodlari = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var opencartConn = new SQLiteConnection(
                           "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;"))
                {
                    opencartConn.Open();
                    using (var ayarCmd = new SQLiteCommand(@"
SELECT rastgele_barkod_tipi, varyant_barkod_degistir
  FROM kod_degistir_ayarlari
 WHERE platform='Ptt Avm' AND magaza=@m AND tedarikci=@t
 LIMIT 1;", opencartConn))
                    {
                        ayarCmd.Parameters.AddWithValue("@m", magazaKey);
                        ayarCmd.Parameters.AddWithValue("@t", tedarikci);
                        using (var r = ayarCmd.ExecuteReader())
                        {
                            // No settings row, or a type that RastgeleBarkodServisi.RastgeleTipMi
                            // rejects, means no switch is wanted and false is returned.
                            if (!r.Read()) return false;
                            tip = r["rastgele_barkod_tipi"]?.ToString() ?? "";
                            kodVaryant = string.Equals((r["varyant_barkod_degistir"]?.ToString() ?? "").Trim(),
                                                       "Evet", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    if (!Services.RastgeleBarkodServisi.RastgeleTipMi(tip)) return false;

                    // Collects the supplier's non-blank product codes, trimmed and without regard
                    // to case.
                    using (var cmd = new SQLiteCommand(
                        "SELECT DISTINCT urun_kodu FROM urun_tablosu WHERE kaynak_adi=@t AND IFNULL(TRIM(urun_kodu),'')<>'';",
                        opencartConn))
                    {
                        cmd.Parameters.AddWithValue("@t", tedarikci);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read()) tedarikciKodlari.Add(r.GetValue(0).ToString().Trim());
                    }
                    // Variant barcodes join the set only when variant barcodes are also rewritten;
                    // otherwise they keep their original form anyway.
                    if (kodVaryant)
                    {
                        using (var cmd = new SQLiteCommand(
                            "SELECT DISTINCT varyant_barkod FROM urun_varyantlari WHERE kaynak_adi=@t AND IFNULL(TRIM(varyant_barkod),'')<>'';",
                            opencartConn))
                        {
                            cmd.Parameters.AddWithValue("@t", tedarikci);
                            using (var r = cmd.ExecuteReader())
                                while (r.Read()) tedarikciKodlari.Add(r.GetValue(0).ToString().Trim());
                        }
                    }
                    LogYaz($"[PTT][RASTGELE] {tedarikci}: rastgele barkoda geçiş başlıyor — PttAVM'de orijinal barkodla açılmış ilanlar korunacak ({tedarikciKodlari.Count} ürün/varyant kodu).\n");
                }

                var pttBarkodlari = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var istemci = YeniPttIstemcisiOlustur();
                try
                {
                    // The PttAVM shop number is needed to page the listing; a missing answer or 0
                    // stops the switch.
                    int tedarikciNo = istemci.KullaniciTedarikciBilgisiGetir()?.TedarikciId ?? 0;

                    if (tedarikciNo <= 0)
                    {
                        LogYaz("[PTT][RASTGELE] Mağaza numarası alınamadı; geçiş yapılmadı, bu çalıştırmada eski barkod davranışı sürüyor.\n");
                        return false;
                    }
                    string oncekiImza = null;
                    for (int s = 0; ; s++)
                    {
                        // s starts at 0, so up to 1001 pages are read before the switch is
                        // abandoned.
                        if (s > 1000)
                        {
                            LogYaz("[PTT][RASTGELE] Ürün listesi 1000 sayfayı aştı; geçiş yapılmadı, eski barkod davranışı sürüyor.\n");
                            return false;
                        }

                        var liste = istemci.StokKontrolListesi(tedarikciNo, 0, 0, "", "", 0, 0, 0, "", s);
                        // An empty or missing page marks the end of the listing.
                        if (liste == null || liste.Length == 0) break;

                        // Page signature: length plus first and last barcode. The same signature
                        // on the next page, such as '500|A1|Z9' twice in a row, means the service
                        // repeats a page, and the switch stops rather than work from an incomplete
                        // list.
                        string imza = liste.Length + "|" + liste[0]?.Barkod + "|" + liste[liste.Length - 1]?.Barkod;
                        if (imza == oncekiImza)
                        {
                            LogYaz("[PTT][RASTGELE] Ürün listesi aynı sayfayı tekrar döndürdü; geçiş yapılmadı, eski barkod davranışı sürüyor.\n");
                            return false;
                        }
                        oncekiImza = imza;

                        foreach (var pu in liste)
                        {
                            if (pu == null) continue;
                            // A row from another shop makes the whole listing unusable for this
                            // store, so the switch stops.
                            if (pu.ShopId != tedarikciNo)
                            {
                                LogYaz("[PTT][RASTGELE] Ürün listesi başka bir mağaza numarası döndürdü; geçiş yapılmadı, eski barkod davranışı sürüyor.\n");
                                return false;
                            }
                            if (!string.IsNullOrWhiteSpace(pu.Barkod))
                                pttBarkodlari.Add(pu.Barkod.Trim());
                        }
                        // Progress every 20 pages: after pages 20, 40, 60 and so on.
                        if (s % 20 == 19)
                            LogYaz($"[PTT][RASTGELE] {s + 1} sayfa okundu, {pttBarkodlari.Count} ilan...\n");
                    }

                    // Liste boş geldiyse birkaç barkodla mağazada ilan olup olmadığı doğrulanır
                    if (pttBarkodlari.Count == 0 && tedarikciKodlari.Count > 0)
                    {
                        // An empty listing is cross-checked with up to 100 of the supplier's
                        // codes; if any of them belongs to this shop, the listing is not trusted
                        // and the switch stops.
                        var ornek = istemci.BarkodKontrolBulk(tedarikciKodlari.Take(100).ToArray());
                        if (ornek != null && ornek.Any(pu => pu != null && pu.ShopId == tedarikciNo))
                        {
                            LogYaz("[PTT][RASTGELE] Ürün listesi boş geldi ama mağazada ilan bulundu; geçiş yapılmadı, eski barkod davranışı sürüyor.\n");
                            return false;
                        }
                    }
                    istemci.Close();
                }
                catch
                {
                    istemci.Abort();
                    throw;
                }

                // Protected codes are the supplier codes that already appear as PttAVM barcodes,
                // compared ignoring case.
                var korunan = tedarikciKodlari.Where(a => pttBarkodlari.Contains(a)).ToList();
                using (var pc = new SQLiteConnection(PttKodBaglantisi))
                {
                    pc.Open();
                    // The mappings and the switch record go into one transaction, so a failure
                    // writes neither.
                    using (var tx = pc.BeginTransaction())
                    {
                        using (var sil = new SQLiteCommand(
                            "DELETE FROM yeni_urun_kodlari WHERE platform='Ptt Avm' AND magaza=@m AND tedarikci=@t AND urun_kodu=@u;", pc, tx))
                        using (var yaz = new SQLiteCommand(
                            "INSERT INTO yeni_urun_kodlari (platform, magaza, tedarikci, urun_kodu, yeni_urun_kodu) VALUES ('Ptt Avm', @m, @t, @u, @u);", pc, tx))
                        {
                            sil.Parameters.AddWithValue("@m", magazaKey);
                            sil.Parameters.AddWithValue("@t", tedarikci);
                            var silU = sil.Parameters.Add("@u", System.Data.DbType.String);
                            yaz.Parameters.AddWithValue("@m", magazaKey);
                            yaz.Parameters.AddWithValue("@t", tedarikci);
                            var yazU = yaz.Parameters.Add("@u", System.Data.DbType.String);
                            // Delete then insert maps each protected code to itself and replaces
                            // any earlier mapping: '123' becomes '123' → '123'.
                            foreach (var a in korunan)
                            {
                                silU.Value = a;
                                sil.ExecuteNonQuery();
                                yazU.Value = a;
                                yaz.ExecuteNonQuery();
                            }
                        }
                        // INSERT OR REPLACE keeps one record per store and supplier, with a local
                        // timestamp, the listing count and the number of protected codes.
                        using (var kayit = new SQLiteCommand(@"
INSERT OR REPLACE INTO ptt_rastgele_gecis (magaza, tedarikci, tarih, ptt_urun_sayisi, korunan)
VALUES (@m, @t, @z, @s, @k);", pc, tx))
                        {
                            kayit.Parameters.AddWithValue("@m", magazaKey);
                            kayit.Parameters.AddWithValue("@t", tedarikci);
                            kayit.Parameters.AddWithValue("@z", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            kayit.Parameters.AddWithValue("@s", pttBarkodlari.Count);
                            kayit.Parameters.AddWithValue("@k", korunan.Count);
                            kayit.ExecuteNonQuery();
                        }
                        tx.Commit();
                    }
                }

                LogYaz($"[PTT][RASTGELE] {tedarikci}: geçiş tamam — PttAVM'de {pttBarkodlari.Count} ilan, bunların {korunan.Count} tanesi orijinal barkodla korunuyor; yeni ürünler rastgele barkodla gidecek.\n");
                return true;
            }
            catch (Exception ex)
            {
                LogYaz("[PTT][RASTGELE] Geçiş yapılamadı; bu çalıştırmada eski barkod davranışı sürüyor: " + ex.Message + "\n");
                return false;
            }
        }
        // =====================================================
        // KRİTİK STOK HELPER (tablo: magaza_tedarikci_secimi)
        // =====================================================
        private async Task<int> GetKritikStokMagazaTedarikciAsync(SQLiteConnection conn, string platform, string magazaForDb, string tedarikci)
        {
            // Reads the critical stock threshold for platform, store and supplier. It returns 0
            // when there is no row, a NULL, or text that is not an integer: '5' gives 5 and '2.5'
            // gives 0.
            using (var cmd = new SQLiteCommand(@"
SELECT kritik_stok_magaza_tedarikci
FROM magaza_tedarikci_secimi
WHERE platform = @platform
  AND magaza   = @magaza
  AND tedarikci= @tedarikci
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@platform", platform);
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                var obj = await cmd.ExecuteScalarAsync();
                if (obj == null || obj == DBNull.Value)
                    return 0;

                int val;
                return int.TryParse(obj.ToString(), out val) ? val : 0;
            }
        }
        // KDV konversiyonu (SADECE KABUL EDİLEBİLİR KDV DEĞERLERİ)
        // -----------------------------------------------------------------
        private static int? ParseAllowedVatOrNull(object kdvObj)
        {
            // Accepts only the VAT rates 0, 1, 10 and 20, from integers, percent strings or whole
            // decimals: '%20' gives 20, '10.0' gives 10, while '18' and '20.5' give null.
            if (kdvObj == null || kdvObj == DBNull.Value)
                return null;        // KDV yoksa null dönüyoruz - bu ürünler atlanıyor

            string s = kdvObj.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(s))
                return null;

            // A percent sign anywhere is removed, so '20%' and '%20' both read as 20.
            s = s.Replace("%", "").Trim();

            // int parsing
            // Bizim DB'de KDV değeri '10','20' formatında
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            {
                if (i != 0 && i != 1 && i != 10 && i != 20)
                    return null;

                return i;
            }

            // decimal parsing
            // 10.0 / 20.00 gibi ondalık biçimler
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d))
            {
                // Only whole decimals pass; a value such as 20.50 is rejected.
                if (d == decimal.Truncate(d))
                {
                    i = (int)d;
                    if (i != 0 && i != 1 && i != 10 && i != 20)
                        return null;
                    return i;
                }
            }

            return null;
        }
        // -----------------------------------------------------------------
        // stok/fiyat farkı karşılaştırması
        //-----------------------------------------------------------------
        private const string PttKarsilastirmaDosyasi = "pttavm_karsilastirma.sqlite";

        // Karşılaştırma satırları mağazaya göre ayrılır
        private const string PttKarsilastirmaDb =
            "Data Source=" + PttKarsilastirmaDosyasi + ";Version=3;Journal Mode=WAL;Synchronous=Off;BusyTimeout=120000;";

        /// <summary>
        /// 315 seconds, that is 5 minutes 15 seconds, so the resend comes after PttAVM's
        /// five-minute window has passed.
        /// </summary>
        private static readonly TimeSpan PttTekrarBeklemesi = TimeSpan.FromSeconds(315);

        // Fark paketlerinin boyutu
        private const int PttKarsilastirmaPaketBoyutu = 1000;

        // Karşılaştırmada gönderilecek stok bu değerle sınırlanır
        private const int PttAzamiStok = 9999;

        private static readonly System.Globalization.CultureInfo PttTr = new System.Globalization.CultureInfo("tr-TR");

        // Mağaza başına karşılaştırma kilidi
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _pttKarsilastirmaKilitleri =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);


        // Aktif karşılaştırma sayacı
        private static readonly object _pttKarsilastirmaSayacKilidi = new object();
        /// <summary>
        /// Number of comparisons running in this process across all instances; guarded by
        /// _pttKarsilastirmaSayacKilidi and used so that the shared file is deleted only when no
        /// comparison is running.
        /// </summary>
        private static int _pttKarsilastirmaAktif;

        // İlan listesi okuma sonucu
        private sealed class PttIlanSonucu
        {
            public bool Tamam;   // ilan listesi tamamı okundu mu (bu bayrak olmadan satırlar eksiktir)
            /// <summary>
            /// Listing rows received, including rows skipped for a blank barcode.
            /// </summary>
            public int Okunan;
            public string Sebep;  // Tamam değilse neden
        }


        /// <summary>
        /// One variant row of a PttAVM listing as read back from ptt_ilan_varyant.
        /// </summary>
        private sealed class PttIlanVaryanti
        {
            public string Deger1;
            public string Deger2;
            public int Miktar;
            public decimal Fiyat;
            /// <summary>
            /// When true, Fiyat is an amount added to the listing's main price; when false, Fiyat
            /// is the variant's full price.
            /// </summary>
            public bool FiyatFarkiMi;
        }

        /// <summary>
        /// Per-supplier counts returned by PttHedefleriYazAsync and written to the log line of that
        /// supplier.
        /// </summary>
        private sealed class PttHedefSayaci
        {
            /// <summary>
            /// Every product row read, including rows without a barcode or without a listing.
            /// </summary>
            public int Okunan;
            /// <summary>
            /// Targets written to ptt_hedef, one for each product whose outgoing barcode has a
            /// listing.
            /// </summary>
            public int IlaniOlan;
            /// <summary>
            /// Products and variants that lost stock because they have no price.
            /// </summary>
            public int FiyatsizStokSifir;
            public int IstekYok;                           // varyant başlığı/değeri olmadığı için gönderilemeyen ürün
            public readonly List<string> OrnekKodlar = new List<string>(); // hiçbir ürünün ilanıyla eşleşmemesi halinde teşhis için
        }

        /// <summary>
        /// Result of PttFarklariHesapla for one store; StokFarki and FiyatFarki can count the same
        /// listing, so their sum can exceed Farkli.
        /// </summary>
        private sealed class PttFarkOzeti
        {
            public int Eslesen;   // bize ait olup mağazada ilanı olan barkod sayısı
            public int Guncel;    // zaten güncel olan
            public int Farkli;    // farklı olan → PttAVM'ye gönderilen
            public int StokFarki;
            public int FiyatFarki;
            public int VaryantYok; // PttAVM'de karşılığı bulunmayan varyantı olan ilan
            public int Cakisma; // aynı PttAVM barkodunu veren farklı bizim ürünler — stoğu fazla olan seçiliyor
        }

        /// <summary>
        /// Deletes the comparison file together with its WAL and shared-memory files; it returns
        /// false if any deletion throws, for example while another connection still holds the file.
        /// </summary>
        private static bool PttKarsilastirmaDosyasiniSil()
        {
            try
            {
                foreach (var eki in new[] { "", "-wal", "-shm" })
                {
                    if (System.IO.File.Exists(PttKarsilastirmaDosyasi + eki))
                        System.IO.File.Delete(PttKarsilastirmaDosyasi + eki);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        // İlk karşılaştırma başlarken eski dosya silinir.
        private static void PttKarsilastirmaBasla()
        {
            // Called once the store lock is taken: the first comparison to start deletes leftovers
            // of earlier runs, then every start raises the counter.
            lock (_pttKarsilastirmaSayacKilidi)
            {
                if (_pttKarsilastirmaAktif == 0)
                    PttKarsilastirmaDosyasiniSil();
                _pttKarsilastirmaAktif++;
            }
        }

        /// <summary>
        /// The last comparison to finish deletes the file. If others are still running, or the
        /// deletion fails, only this store's rows are removed, outside the lock.
        /// </summary>
        private static void PttKarsilastirmaBirak(string magaza)
        {
            lock (_pttKarsilastirmaSayacKilidi)
            {
                if (_pttKarsilastirmaAktif > 0) _pttKarsilastirmaAktif--;
                if (_pttKarsilastirmaAktif == 0 && PttKarsilastirmaDosyasiniSil()) return;
            }
            PttKarsilastirmaTemizle(magaza);
        }

        // Karşılaştırma tablolarını oluşturur
        private static void PttKarsilastirmaDbHazirla()
        {
            // Creates the four tables and their indexes under the counter lock, so table creation
            // never overlaps a file deletion. The barkod columns use NOCASE, so joins and lookups
            // ignore ASCII case.
            lock (_pttKarsilastirmaSayacKilidi)
            {
                using (var conn = new SQLiteConnection(PttKarsilastirmaDb))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // ptt_ilan keeps one row per store and barcode, ptt_ilan_varyant keeps the
                        // variants in listing order, ptt_hedef keeps target requests with a
                        // running number and total stock, and ptt_fark keeps only the requests
                        // that differ.
                        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS ptt_ilan (
    magaza TEXT NOT NULL,
    barkod TEXT NOT NULL COLLATE NOCASE,
    miktar INTEGER,
    kdvli  REAL,
    PRIMARY KEY (magaza, barkod)
);
CREATE TABLE IF NOT EXISTS ptt_ilan_varyant (
    magaza TEXT NOT NULL,
    barkod TEXT NOT NULL COLLATE NOCASE,
    sira   INTEGER NOT NULL,
    deger1 TEXT,
    deger2 TEXT,
    miktar INTEGER,
    fiyat  REAL,
    fark   INTEGER
);
CREATE INDEX IF NOT EXISTS ix_ptt_ilan_varyant ON ptt_ilan_varyant (magaza, barkod, sira);
CREATE TABLE IF NOT EXISTS ptt_hedef (
    magaza TEXT NOT NULL,
    barkod TEXT NOT NULL COLLATE NOCASE,
    sira   INTEGER NOT NULL,
    toplam INTEGER NOT NULL,
    istek  TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_ptt_hedef ON ptt_hedef (magaza, barkod, sira);
CREATE TABLE IF NOT EXISTS ptt_fark (
    magaza TEXT NOT NULL,
    istek  TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_ptt_fark ON ptt_fark (magaza);";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        // Mağazanın karşılaştırma satırlarını siler
        private static void PttKarsilastirmaTemizle(string magaza)
        {
            // Removes one store's rows from all four tables in one transaction, so a failure
            // leaves the rows as they were.
            using (var conn = new SQLiteConnection(PttKarsilastirmaDb))
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.Parameters.AddWithValue("@m", magaza);
                    foreach (var tablo in new[] { "ptt_ilan", "ptt_ilan_varyant", "ptt_hedef", "ptt_fark" })
                    {
                        cmd.CommandText = "DELETE FROM " + tablo + " WHERE magaza = @m;";
                        cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
            }
        }

        // PttAVM'deki ilanları sayfa sayfa okuyup karşılaştırma dosyasına yazar
        private async Task<PttIlanSonucu> PttIlanlariCekAsync(string etiket)
        {
            // Reads the store's PttAVM listing page by page into ptt_ilan and ptt_ilan_varyant. A
            // stop for an unreadable page, a repeated page, a foreign shop number or an exception
            // returns with Sebep set and Tamam false, and the rows written so far are partial.
            var sonuc = new PttIlanSonucu();
            var istemci = YeniPttIstemcisiOlustur();
            try
            {
                // ConfigureAwait(false) lets the continuations run on pool threads; LogYaz moves
                // its work to the UI thread itself.
                var tedarikci = await Task.Run(() => istemci.KullaniciTedarikciBilgisiGetir()).ConfigureAwait(false);
                int magazaNo = tedarikci?.TedarikciId ?? 0;
                if (magazaNo <= 0)
                {
                    sonuc.Sebep = "PttAVM mağaza numarası alınamadı";
                    return sonuc;
                }

                string oncekiImza = null;
                using (var conn = new SQLiteConnection(PttKarsilastirmaDb))
                {
                    conn.Open();
                    for (int sayfa = 0; sayfa < 20000; sayfa++)
                    {
                        StokKontrolDetay[] liste = null;
                        bool okundu = false;
                        string sonHata = null;
                        // Each page gets up to three attempts. A failure aborts the client and
                        // builds a new one, then waits 10 s after the first failure and 30 s after
                        // the second.
                        for (int deneme = 1; deneme <= 3 && !okundu; deneme++)
                        {
                            Exception istisna = null;
                            try
                            {
                                // The lambda reads a copy of the page number.
                                int s = sayfa;
                                liste = await Task.Run(() => istemci.StokKontrolListesi(magazaNo, 0, 0, "", "", 0, 0, 0, "", s)).ConfigureAwait(false);
                                okundu = true;
                            }
                            catch (Exception ex) { istisna = ex; }
                            if (istisna != null)
                            {
                                sonHata = istisna.Message;
                                try { istemci.Abort(); } catch { }
                                istemci = YeniPttIstemcisiOlustur();
                                if (deneme < 3) await Task.Delay(deneme == 1 ? 10000 : 30000).ConfigureAwait(false);
                            }
                        }
                        if (!okundu)
                        {
                            // İlan listesi eksik okundu
                            sonuc.Sebep = "ilan listesinin " + (sayfa + 1) + ". sayfası 3 denemede okunamadı (" + sonHata + ")";
                            return sonuc;
                        }
                        if (liste == null || liste.Length == 0) break;

                        // Same repeated-page guard as the random switch: length plus first and
                        // last barcode must differ from the previous page.
                        string imza = liste.Length + "|" + liste[0]?.Barkod + "|" + liste[liste.Length - 1]?.Barkod;
                        if (imza == oncekiImza)
                        {
                            sonuc.Sebep = "ilan listesi aynı sayfayı tekrar döndürdü";
                            return sonuc;
                        }
                        oncekiImza = imza;

                        // One transaction per page. Each listing replaces its earlier row, its old
                        // variants are deleted and the current ones inserted with sira 1, 2, 3, so
                        // a barcode seen on two pages keeps only its last set of variants.
                        using (var tx = conn.BeginTransaction())
                        using (var ilanCmd = new SQLiteCommand(
                            "INSERT OR REPLACE INTO ptt_ilan (magaza, barkod, miktar, kdvli) VALUES (@m, @b, @q, @f);", conn, tx))
                        using (var silCmd = new SQLiteCommand(
                            "DELETE FROM ptt_ilan_varyant WHERE magaza = @m AND barkod = @b;", conn, tx))
                        using (var varCmd = new SQLiteCommand(
                            "INSERT INTO ptt_ilan_varyant (magaza, barkod, sira, deger1, deger2, miktar, fiyat, fark) VALUES (@m, @b, @s, @d1, @d2, @q, @f, @k);", conn, tx))
                        {
                            // Parameters are created once per page and only their values change
                            // per row.
                            ilanCmd.Parameters.Add("@m", DbType.String).Value = magazaKey;
                            var ilanB = ilanCmd.Parameters.Add("@b", DbType.String);
                            var ilanQ = ilanCmd.Parameters.Add("@q", DbType.Int32);
                            var ilanF = ilanCmd.Parameters.Add("@f", DbType.Double);
                            silCmd.Parameters.Add("@m", DbType.String).Value = magazaKey;
                            var silB = silCmd.Parameters.Add("@b", DbType.String);
                            varCmd.Parameters.Add("@m", DbType.String).Value = magazaKey;
                            var varB = varCmd.Parameters.Add("@b", DbType.String);
                            var varS = varCmd.Parameters.Add("@s", DbType.Int32);
                            var varD1 = varCmd.Parameters.Add("@d1", DbType.String);
                            var varD2 = varCmd.Parameters.Add("@d2", DbType.String);
                            var varQ = varCmd.Parameters.Add("@q", DbType.Int32);
                            var varF = varCmd.Parameters.Add("@f", DbType.Double);
                            var varK = varCmd.Parameters.Add("@k", DbType.Int32);

                            foreach (var satir in liste)
                            {
                                if (satir == null) continue;
                                // A row from another shop stops the read; the transaction is
                                // disposed without commit, so this page's rows are not kept.
                                if (satir.ShopId != magazaNo)
                                {
                                    sonuc.Sebep = "ilan listesi başka bir mağaza numarası döndürdü";
                                    return sonuc;
                                }
                                string barkod = satir.Barkod?.Trim();
                                if (string.IsNullOrWhiteSpace(barkod)) continue;

                                ilanB.Value = barkod;
                                ilanQ.Value = satir.Miktar;
                                // Prices are stored as REAL; PttIstegiKarsilastir rounds both
                                // sides to two decimals before comparing them.
                                ilanF.Value = (double)satir.KDVli;
                                ilanCmd.ExecuteNonQuery();

                                silB.Value = barkod;
                                silCmd.ExecuteNonQuery();

                                if (satir.VariantListesi == null) continue;
                                int vd = 0;
                                foreach (var v in satir.VariantListesi)
                                {
                                    if (v == null) continue;
                                    varB.Value = barkod;
                                    // Null variants are skipped before the counter moves, so sira
                                    // stays gapless.
                                    varS.Value = ++vd;
                                    varD1.Value = (object)v.Variant1Deger ?? DBNull.Value;
                                    varD2.Value = (object)v.Variant2Deger ?? DBNull.Value;
                                    varQ.Value = v.Miktar;
                                    varF.Value = (double)v.Fiyat;
                                    varK.Value = v.FiyatFarkiMi ? 1 : 0;
                                    varCmd.ExecuteNonQuery();
                                }
                            }
                            tx.Commit();
                        }

                        // The count adds the full page length, including null rows and rows
                        // without a barcode.
                        sonuc.Okunan += liste.Length;
                        if ((sayfa + 1) % 20 == 0)
                            LogYaz(etiket + " " + (sayfa + 1) + " sayfa okundu, " + sonuc.Okunan + " ilan...\n");
                        liste = null;
                        sonHata = null;
                    }
                }
                // Close may throw on a channel in the Faulted state; the client is then aborted
                // instead.
                try { istemci.Close(); } catch { istemci.Abort(); }
                sonuc.Tamam = true;
                return sonuc;
            }
            catch (Exception ex)
            {
                try { istemci.Abort(); } catch { }
                sonuc.Sebep = "ilan listesi okunamadı (" + ex.Message + ")";
                return sonuc;
            }
        }

        /// <summary>
        /// Counts this store's listing rows in the comparison file.
        /// </summary>
        private static int PttIlanSayisi(string magaza)
        {
            using (var conn = new SQLiteConnection(PttKarsilastirmaDb))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM ptt_ilan WHERE magaza = @m;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        // ProductStockPriceRequest'in kısa JSON biçimi:
        // b = barkod, q = miktar, p = KDV'li fiyat, v = varyantlar
        // Varyant: a = özellikler ([tanım, değer]), q = miktar, p = fiyat farkı
        private static Newtonsoft.Json.Linq.JObject PttIstekJson(ProductStockPriceRequest istek)
        {
            // Compact JSON form stored in ptt_hedef and ptt_fark, such as {b: '123', q: 5, p:
            // 125.0, v: [{a: [['Renk', 'Mavi']], q: 2, p: -15.0}]}. Nulls stay JSON null, so
            // PttJsondanIstek restores values that are not to be sent.
            var j = new Newtonsoft.Json.Linq.JObject
            {
                ["b"] = istek.Barcode,
                ["q"] = istek.Quantity.HasValue ? (Newtonsoft.Json.Linq.JToken)istek.Quantity.Value : Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["p"] = istek.PriceWithVAT.HasValue ? (Newtonsoft.Json.Linq.JToken)istek.PriceWithVAT.Value : Newtonsoft.Json.Linq.JValue.CreateNull()
            };
            // The v key is written only when variants exist; attribute pairs keep their order as
            // [title, value].
            if (istek.Variants != null && istek.Variants.Length > 0)
            {
                var varyantlar = new Newtonsoft.Json.Linq.JArray();
                foreach (var v in istek.Variants)
                {
                    var attrlar = new Newtonsoft.Json.Linq.JArray();
                    if (v.Attributes != null)
                        foreach (var a in v.Attributes)
                            attrlar.Add(new Newtonsoft.Json.Linq.JArray((a.Definition ?? ""), (a.Value ?? "")));

                    varyantlar.Add(new Newtonsoft.Json.Linq.JObject
                    {
                        ["a"] = attrlar,
                        ["q"] = v.Quantity.HasValue ? (Newtonsoft.Json.Linq.JToken)v.Quantity.Value : Newtonsoft.Json.Linq.JValue.CreateNull(),
                        ["p"] = v.Price.HasValue ? (Newtonsoft.Json.Linq.JToken)v.Price.Value : Newtonsoft.Json.Linq.JValue.CreateNull()
                    });
                }
                j["v"] = varyantlar;
            }
            return j;
        }

        private static ProductStockPriceRequest PttJsondanIstek(Newtonsoft.Json.Linq.JObject j)
        {
            // Rebuilds a request from the compact form. A missing or null q or p becomes null, and
            // a pair with fewer than two entries gets an empty string for the missing side.
            var istek = new ProductStockPriceRequest
            {
                Barcode = j["b"]?.ToString(),
                Quantity = j["q"] != null && j["q"].Type != Newtonsoft.Json.Linq.JTokenType.Null ? (int?)j["q"].Value<int>() : (int?)null,
                PriceWithVAT = j["p"] != null && j["p"].Type != Newtonsoft.Json.Linq.JTokenType.Null ? (decimal?)j["p"].Value<decimal>() : (decimal?)null
            };
            if (j["v"] is Newtonsoft.Json.Linq.JArray vj && vj.Count > 0)
            {
                var varyantlar = new List<Variant2>();
                foreach (var v in vj.OfType<Newtonsoft.Json.Linq.JObject>())
                {
                    var attrlar = new List<Attribute>();
                    if (v["a"] is Newtonsoft.Json.Linq.JArray aj)
                        foreach (var a in aj.OfType<Newtonsoft.Json.Linq.JArray>())
                            attrlar.Add(new Attribute { Definition = a.Count > 0 ? a[0]?.ToString() : "", Value = a.Count > 1 ? a[1]?.ToString() : "" });
                    varyantlar.Add(new Variant2
                    {
                        Attributes = attrlar.ToArray(),
                        Quantity = v["q"] != null && v["q"].Type != Newtonsoft.Json.Linq.JTokenType.Null ? (int?)v["q"].Value<int>() : (int?)null,
                        Price = v["p"] != null && v["p"].Type != Newtonsoft.Json.Linq.JTokenType.Null ? (decimal?)v["p"].Value<decimal>() : (decimal?)null
                    });
                }
                istek.Variants = varyantlar.ToArray();
            }
            return istek;
        }
        // Kâr oranı zinciri: kategori, marka, aralıklı, sabit — ilk bulunan kullanılır
        private async Task<decimal?> PttKHedefFiyatAsync(SQLiteConnection conn, string tedarikci, string kategoriYolu, string marka, decimal taban)
        {
            // The same four-step margin chain as the send methods, returning the first price found
            // or null.
            return await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "kategori", kategoriYolu, taban)
                ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "marka", marka, taban)
                ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "tip", "Aralıklı", taban)
                ?? await GetAdjustedPriceAsync(conn, "Ptt Avm", magazaKey, tedarikci, "tip", "Sabit", taban);
        }

        // Tedarikçinin PttAVM'de ilanı olan ürünleri için hedef stok/fiyat isteklerini yazar
        private async Task<PttHedefSayaci> PttHedefleriYazAsync(string tedarikci, Func<long> siraVer)
        {
            // For one supplier, prepares every product with the same blacklist, critical stock,
            // margin and zero-stock rules as GonderChangedAllAsync, and writes a target request to
            // ptt_hedef only when the outgoing barcode already has a listing. Products without a
            // listing are left alone.
            var sayac = new PttHedefSayaci();
            var yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string klConnString = "Data Source=kara_liste.sqlite;Version=3;";
            using (var klConn = new SQLiteConnection(klConnString))
            {
                await klConn.OpenAsync().ConfigureAwait(false);
                using var klCmd = klConn.CreateCommand();
                klCmd.CommandText =
                    @"SELECT urun_kodu 
              FROM kara_liste 
              WHERE platform = 'Ptt Avm' 
                AND magaza = @m 
                AND tedarikci = @t";
                klCmd.Parameters.AddWithValue("@m", magazaKey);
                klCmd.Parameters.AddWithValue("@t", tedarikci);

                using var klRdr = await klCmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await klRdr.ReadAsync().ConfigureAwait(false))
                {
                    string kod = klRdr["urun_kodu"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(kod))
                        yasakliKodlar.Add(kod.Trim());
                }
            }

            string onKod = "";
            string arkaKod = "";
            bool kodRandom = false;
            // Only the parent barcode settings are read: stock/price requests carry no variant
            // barcode, so variant barcodes do not affect matching or sending.
            using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using var codeCmd = new SQLiteCommand(
                    "SELECT on_kod, arka_kod, rastgele_barkod_tipi FROM kod_degistir_ayarlari WHERE platform='Ptt Avm' AND magaza=@mz AND tedarikci=@td LIMIT 1", conn);
                codeCmd.Parameters.AddWithValue("@mz", magazaKey);
                codeCmd.Parameters.AddWithValue("@td", tedarikci);
                using var codeRdr = await codeCmd.ExecuteReaderAsync().ConfigureAwait(false);
                if (await codeRdr.ReadAsync().ConfigureAwait(false))
                {
                    onKod = (codeRdr["on_kod"]?.ToString() ?? "").Trim();
                    arkaKod = (codeRdr["arka_kod"]?.ToString() ?? "").Trim();
                    kodRandom = !string.IsNullOrWhiteSpace(codeRdr["rastgele_barkod_tipi"]?.ToString());
                }
            }

            using (var liste = new SQLiteConnection(PttKarsilastirmaDb))
            {
                await liste.OpenAsync().ConfigureAwait(false);
                // Prepared once and reused for every product; only the barcode parameter changes.
                using var ilanVarMi = new SQLiteCommand("SELECT 1 FROM ptt_ilan WHERE magaza = @m AND barkod = @b LIMIT 1;", liste);
                ilanVarMi.Parameters.Add("@m", DbType.String).Value = magazaKey;
                var vB = ilanVarMi.Parameters.Add("@b", DbType.String);

                using (var ekle = new SQLiteCommand(
                    "INSERT INTO ptt_hedef (magaza, barkod, sira, toplam, istek) VALUES (@m, @b, @s, @t, @i);", liste))
                {
                    ekle.Parameters.Add("@m", DbType.String).Value = magazaKey;
                    var eB = ekle.Parameters.Add("@b", DbType.String);
                    var eS = ekle.Parameters.Add("@s", DbType.Int64);
                    var eT = ekle.Parameters.Add("@t", DbType.Int32);
                    var eI = ekle.Parameters.Add("@i", DbType.String);

                    int offset = 0;
                    while (true)
                    {
                        // The lambda reads a copy, so the increment below cannot change the page
                        // it asked for.
                        int sayfaOffset = offset;
                        var batch = await Task.Run(() => UrunleriGetir(tedarikci, sayfaOffset, 1000)).ConfigureAwait(false);
                        if (batch.Count == 0) break;
                        offset += 1000;

                        var yazilacak = new List<ProductStockPriceRequest>();
                        using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                        {
                            await conn.OpenAsync().ConfigureAwait(false);
                            // The threshold is read once per page.
                            int kritikStok = await GetKritikStokMagazaTedarikciAsync(conn, "Ptt Avm", magazaKey, tedarikci?.Trim() ?? string.Empty);
                            foreach (var db in batch)
                            {
                                sayac.Okunan++;
                                if (string.IsNullOrWhiteSpace(db.Barkod)) continue;
                                // Guards against a null list so the loops below can run without
                                // checks.
                                if (db.VaryantListesi == null) db.VaryantListesi = new List<DbVariant>();

                                // Eşleşme PttAVM'ye gidecek barkodla yapılır (kod değiştirme ayarı uygulanmış haliyle)
                                string yeniBarkod = db.Barkod;
                                if (kodRandom)
                                {
                                    // gonderim is false, so only existing mappings change the
                                    // code; matching uses the code that a send would use.
                                    string y = await LookupYeniKodAsync(conn, "Ptt Avm", magazaKey, tedarikci, db.Barkod);
                                    if (!string.IsNullOrWhiteSpace(y)) yeniBarkod = y;
                                }
                                else if (onKod.Length > 0 || arkaKod.Length > 0)
                                    yeniBarkod = onKod + db.Barkod + arkaKod;
                                // The first three outgoing codes are kept, matched or not, for the
                                // log line written when nothing matches.
                                if (sayac.OrnekKodlar.Count < 3) sayac.OrnekKodlar.Add(yeniBarkod);

                                vB.Value = yeniBarkod;
                                // NOCASE makes this existence test ignore ASCII case; unmatched
                                // products are not prepared further and not counted as listed.
                                if (ilanVarMi.ExecuteScalar() == null) continue; // mağazada ilanı yok; dokunulmaz

                                // Kritik stok
                                if (kritikStok > 0)
                                {
                                    // The threshold applies only when above 0; variant products
                                    // check each variant.
                                    if (db.VaryantListesi.Count == 0)
                                    {
                                        if (db.Stok <= kritikStok) db.Stok = 0;
                                    }
                                    else
                                    {
                                        foreach (var v in db.VaryantListesi)
                                            if (v.Stok <= kritikStok) v.Stok = 0;
                                    }
                                }
                                // Blacklisting after critical stock zeroes the product and,
                                // through the parent, every variant.
                                bool ytYasakli = yasakliKodlar.Contains(db.Barkod);
                                if (ytYasakli)
                                {
                                    db.Stok = 0;
                                    db.KDVli = 0;
                                }
                                foreach (var v in db.VaryantListesi)
                                    if (yasakliKodlar.Contains(v.Barkod) || ytYasakli)
                                    {
                                        v.Stok = 0;
                                        v.Fiyat = 0;
                                    }

                                // Fiyat hesabı
                                bool fiyatsiz = false;
                                // A positive price without a rule, or a rule giving 0 or less,
                                // makes the product priceless; so does a zero price when the
                                // product is not blacklisted.
                                if (db.KDVli > 0)
                                {
                                    decimal? fiyat = await PttKHedefFiyatAsync(conn, tedarikci, db.KategoriYolu, db.Marka, db.KDVli);
                                    if (!fiyat.HasValue || fiyat.Value <= 0) { db.KDVli = 0; fiyatsiz = true; }
                                    else db.KDVli = fiyat.Value;
                                }
                                else if (!ytYasakli)
                                    fiyatsiz = true;

                                // A priceless product goes out with stock 0 on itself and all
                                // variants; only products that actually lose stock are counted.
                                if (fiyatsiz)
                                {
                                    if (db.Stok > 0 || (db.VaryantListesi != null && db.VaryantListesi.Any(vr => vr.Stok > 0)))
                                        sayac.FiyatsizStokSifir++;
                                    db.Stok = 0;
                                    if (db.VaryantListesi != null)
                                        foreach (var vr in db.VaryantListesi) { vr.Stok = 0; vr.Fiyat = 0; }
                                }
                                // Variants are repriced through the same chain; any variant left
                                // without a price also loses its stock.
                                foreach (var variant in db.VaryantListesi)
                                {
                                    if (variant.Fiyat > 0)
                                    {
                                        decimal? nv = await PttKHedefFiyatAsync(conn, tedarikci, db.KategoriYolu, db.Marka, variant.Fiyat);
                                        if (!nv.HasValue || nv.Value <= 0) variant.Fiyat = 0;
                                        else variant.Fiyat = nv.Value;
                                    }
                                    // fiyatsız varyantın stoğu 0
                                    if (variant.Fiyat <= 0 && variant.Stok > 0) { variant.Stok = 0; sayac.FiyatsizStokSifir++; }
                                }
                                // Gönderimle aynı başlık düzeltmesi
                                foreach (var variant in db.VaryantListesi)
                                {
                                    if (variant.Baslik1 == variant.Deger1) variant.Baslik1 = "1. Varyant";
                                    if (variant.Baslik2 == variant.Deger2) variant.Baslik2 = "2. Varyant";
                                }

                                // The request carries the matched barcode; PttFarklariHesapla
                                // later puts in the listing's own spelling of it.
                                db.Barkod = yeniBarkod; // PttAVM'ye giden kod = ilanla eşleşen kod
                                var istek = DbyeToStokFiyatIstek(db);
                                // Null means no variant has a complete title/value pair; such
                                // products are counted and not written.
                                if (istek == null) { sayac.IstekYok++; continue; } // varyant başlığı/değeri yoksa gönderilemez
                                yazilacak.Add(istek);
                            }
                        }

                        // Yalnız PttAVM'de ilanı olan ürünlerin hedefleri yazılır
                        if (yazilacak.Count > 0)
                        {
                            // One transaction per page for all its targets; the command is
                            // attached to it and detached after commit.
                            using (var tx = liste.BeginTransaction())
                            {
                                ekle.Transaction = tx;
                                foreach (var istek in yazilacak)
                                {
                                    // toplam is the total stock used to choose between products
                                    // that target the same listing: the sum of the variant
                                    // quantities, or the parent quantity without variants.
                                    // Variants with 2 and 3 give 5.
                                    int toplam = istek.Variants != null && istek.Variants.Length > 0
                                        ? istek.Variants.Sum(v => v.Quantity ?? 0)
                                        : (istek.Quantity ?? 0);
                                    eB.Value = istek.Barcode;
                                    // siraVer is shared across all suppliers of the run, so each
                                    // target gets a unique running number in insertion order.
                                    eS.Value = siraVer();
                                    eT.Value = toplam;
                                    eI.Value = PttIstekJson(istek).ToString(Newtonsoft.Json.Formatting.None);
                                    ekle.ExecuteNonQuery();
                                    sayac.IlaniOlan++;
                                }
                                tx.Commit();
                            }
                            ekle.Transaction = null;
                        }
                    }
                }
            }
            return sayac;
        }

        // İlanın varyant satırlarını okur
        private static List<PttIlanVaryanti> PttIlanVaryantlari(SQLiteCommand cmd, string barkod)
        {
            // Reuses the prepared command and sets only @b; rows come back in listing order, with
            // NULL turned into empty text or 0.
            cmd.Parameters["@b"].Value = barkod;
            var liste = new List<PttIlanVaryanti>();
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                    liste.Add(new PttIlanVaryanti
                    {
                        Deger1 = r["deger1"] == DBNull.Value ? "" : r["deger1"].ToString(),
                        Deger2 = r["deger2"] == DBNull.Value ? "" : r["deger2"].ToString(),
                        Miktar = r["miktar"] == DBNull.Value ? 0 : Convert.ToInt32(r["miktar"]),
                        Fiyat = r["fiyat"] == DBNull.Value ? 0 : Convert.ToDecimal(r["fiyat"], CultureInfo.InvariantCulture),
                        FiyatFarkiMi = r["fark"] != DBNull.Value && Convert.ToInt32(r["fark"]) == 1
                    });
            }
            return liste;
        }

        // İsteği ilanla karşılaştır (stok ve KDVli fiyat)
        private static void PttIstegiKarsilastir(
            Newtonsoft.Json.Linq.JObject istek, int ilanMiktar, decimal ilanKdvli,
            List<PttIlanVaryanti> ilanVaryantlari,
            out bool stokFarkli, out bool fiyatFarkli, out bool varyantYok)
        {
            // Compares one target with its listing. Price and stock differences are flagged
            // separately, and a target variant with no listing counterpart flags both varyantYok
            // and a stock difference, so the request is sent.
            stokFarkli = false;
            fiyatFarkli = false;
            varyantYok = false;

            decimal? isF = istek["p"] != null && istek["p"].Type != Newtonsoft.Json.Linq.JTokenType.Null
                ? (decimal?)istek["p"].Value<decimal>() : null;
            int? isQ = istek["q"] != null && istek["q"].Type != Newtonsoft.Json.Linq.JTokenType.Null
                ? (int?)istek["q"].Value<int>() : null;

            // A null target price is never a price difference. Both sides are rounded first, so
            // 125.004 and 125.00 count as equal.
            if (isF.HasValue && PttYuvarla(isF.Value) != PttYuvarla(ilanKdvli))
                fiyatFarkli = true;

            // Without variants only the parent stock is compared, after clamping the target to 0
            // to PttAzamiStok: 12000 compares as 9999 and -3 as 0.
            var iv = istek["v"] as Newtonsoft.Json.Linq.JArray;
            if (iv == null || iv.Count == 0)
            {
                // Varyantsız ürün: ana ürün stoğu karşılaştırılır
                if (isQ.HasValue && Math.Min(Math.Max(isQ.Value, 0), PttAzamiStok) != ilanMiktar)
                    stokFarkli = true;
                return;
            }
            foreach (var iVar in iv.OfType<Newtonsoft.Json.Linq.JObject>())
            {
                var degerler = new List<string>();
                var attrList = iVar["a"] as Newtonsoft.Json.Linq.JArray;
                if (attrList != null)
                    foreach (var a in attrList.OfType<Newtonsoft.Json.Linq.JArray>())
                        degerler.Add(a.Count > 1 ? (a[1]?.ToString() ?? "") : "");
                // The first two attribute values of the target variant; missing values become
                // empty strings, matching empty listing values.
                string d1 = degerler.Count > 0 ? degerler[0] : "";
                string d2 = degerler.Count > 1 ? degerler[1] : "";

                // Varyant değerlerinin sırası garanti değil.
                var ilan = ilanVaryantlari.FirstOrDefault(x => PttDegerEsit(x.Deger1, d1) && PttDegerEsit(x.Deger2, d2))
                        ?? ilanVaryantlari.FirstOrDefault(x => PttDegerEsit(x.Deger1, d2) && PttDegerEsit(x.Deger2, d1));
                // Values are matched in either order; a target variant with no match means the
                // listing lacks it.
                if (ilan == null) { varyantYok = true; stokFarkli = true; continue; }

                int? iq = iVar["q"] != null && iVar["q"].Type != Newtonsoft.Json.Linq.JTokenType.Null
                    ? (int?)iVar["q"].Value<int>() : null;
                decimal? ip = iVar["p"] != null && iVar["p"].Type != Newtonsoft.Json.Linq.JTokenType.Null
                    ? (decimal?)iVar["p"].Value<decimal>() : null;

                // Variant stock uses the same clamp as the parent stock.
                if (iq.HasValue && Math.Min(Math.Max(iq.Value, 0), PttAzamiStok) != ilan.Miktar) stokFarkli = true;
                // Varyantın KDVli fiyat karşılaştırması
                if (isF.HasValue && ip.HasValue)
                {
                    // Both sides become full prices: target parent 125 with offset -15 gives 110,
                    // and a listing variant with fark 1 and fiyat -15 on a listing price of 125
                    // also gives 110, so no difference. Without a target parent price the variant
                    // prices are not compared.
                    decimal tamFiyat = PttYuvarla(isF.Value + ip.Value);                 // varyantın KDVli fiyatı = ana ürün KDVli fiyatı + varyant farkı (işaret dahil)
                    decimal ilanTam = PttYuvarla(ilan.FiyatFarkiMi ? ilanKdvli + ilan.Fiyat : ilan.Fiyat); // fark bayrağı varsa ilan fiyatı ana fiyata eklenir
                    if (tamFiyat != ilanTam) fiyatFarkli = true;
                }
            }
        }

        private static decimal PttYuvarla(decimal d)
        {
            // Two decimals, midpoint away from zero: 10.005 gives 10.01 and -10.005 gives -10.01.
            return Math.Round(d, 2, MidpointRounding.AwayFromZero);
        }

        private static bool PttDegerEsit(string a, string b)
        {
            // Trims both sides and compares ignoring case under Turkish rules, so 'KIRMIZI' equals
            // 'kırmızı'; null counts as empty.
            return string.Compare((a ?? "").Trim(), (b ?? "").Trim(), PttTr, CompareOptions.IgnoreCase) == 0;
        }

        // Hedefleri ilanlarla karşılaştırır, farklı olanları ptt_fark tablosuna yazar;
        // aynı ilana birden fazla ürün düşerse stoğu fazla olan seçilir
        private static PttFarkOzeti PttFarklariHesapla(string magaza)
        {
            // Joins targets with listings by store and barcode and walks them grouped by barcode.
            // For each listing the target with the largest total stock wins, the earliest by sira
            // on a tie; it is compared and written to ptt_fark when stock or price differs.
            var ozet = new PttFarkOzeti();
            using (var conn = new SQLiteConnection(PttKarsilastirmaDb))
            using (var ilanConn = new SQLiteConnection(PttKarsilastirmaDb))
            using (var yazConn = new SQLiteConnection(PttKarsilastirmaDb))
            {
                conn.Open();
                // Three connections: one holds the open reader, one runs the per-listing variant
                // query and one holds the write transaction, so no write happens on the connection
                // with the open reader.
                ilanConn.Open(); // varyant sorgusu ayrı bağlantıda
                yazConn.Open();
                using (var selCmd = new SQLiteCommand(@"
SELECT h.barkod, h.toplam, h.istek, i.barkod AS ilan_barkod, i.miktar, i.kdvli
FROM ptt_hedef h
JOIN ptt_ilan i ON i.magaza = h.magaza AND i.barkod = h.barkod
WHERE h.magaza = @m
ORDER BY h.barkod, h.sira;", conn))
                using (var varyantCmd = new SQLiteCommand(
                    "SELECT deger1, deger2, miktar, fiyat, fark FROM ptt_ilan_varyant WHERE magaza = @m AND barkod = @b ORDER BY sira;", ilanConn))
                using (var tx = yazConn.BeginTransaction())
                using (var yazCmd = new SQLiteCommand("INSERT INTO ptt_fark (magaza, istek) VALUES (@m, @i);", yazConn, tx))
                {
                    selCmd.Parameters.AddWithValue("@m", magaza);
                    varyantCmd.Parameters.Add("@m", DbType.String).Value = magaza;
                    varyantCmd.Parameters.Add("@b", DbType.String);
                    yazCmd.Parameters.Add("@m", DbType.String).Value = magaza;
                    var yI = yazCmd.Parameters.Add("@i", DbType.String);
                    // Aynı ilan barkodunu birden fazla bizim ürün besliyor olabilir
                    string oncekiIlanBarkodu = null, ilanBarkodu = null;
                    int ilanMiktar = 0;
                    decimal ilanKdvli = 0;
                    int adaySayisi = 0, enIyiToplam = int.MinValue;
                    string enIyiIstek = null;
                    // Evaluates the group just finished; before the first row no group exists and
                    // nothing happens.
                    Action aday_olarakdegerlendir = () =>
                    {
                        if (adaySayisi == 0) return;
                        ozet.Eslesen++;
                        if (adaySayisi > 1) ozet.Cakisma++;
                        var istekAday = Newtonsoft.Json.Linq.JObject.Parse(enIyiIstek);
                        // The barcode is replaced with the listing's spelling, which may differ in
                        // letter case because of the NOCASE join.
                        istekAday["b"] = ilanBarkodu; // PttAVM'ye giden barkod ilanla AYNI
                        var ilanVaryantlari = PttIlanVaryantlari(varyantCmd, ilanBarkodu);
                        bool stokFarkli, fiyatFarkli, varyantYok;
                        PttIstegiKarsilastir(istekAday, ilanMiktar, ilanKdvli, ilanVaryantlari,
                            out stokFarkli, out fiyatFarkli, out varyantYok);
                        if (stokFarkli) ozet.StokFarki++;
                        if (fiyatFarkli) ozet.FiyatFarki++;
                        if (varyantYok) ozet.VaryantYok++;
                        if (stokFarkli || fiyatFarkli)
                        {
                            ozet.Farkli++;
                            yI.Value = istekAday.ToString(Newtonsoft.Json.Formatting.None);
                            yazCmd.ExecuteNonQuery();
                        }
                        else ozet.Guncel++;
                    };
                    using (var r = selCmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string barkod = r["barkod"]?.ToString() ?? "";
                            // Rows arrive ordered by barcode under NOCASE, so a case-insensitive
                            // comparison finds the start of the next group.
                            if (oncekiIlanBarkodu == null || !string.Equals(oncekiIlanBarkodu, barkod, StringComparison.OrdinalIgnoreCase))
                            {
                                aday_olarakdegerlendir();
                                oncekiIlanBarkodu = barkod;
                                ilanBarkodu = r["ilan_barkod"]?.ToString() ?? barkod;
                                ilanMiktar = r["miktar"] == DBNull.Value ? 0 : Convert.ToInt32(r["miktar"]);
                                ilanKdvli = r["kdvli"] == DBNull.Value ? 0 : Convert.ToDecimal(r["kdvli"], CultureInfo.InvariantCulture);
                                adaySayisi = 0;
                                enIyiToplam = int.MinValue;
                                enIyiIstek = null;
                            }
                            adaySayisi++;
                            int toplam = Convert.ToInt32(r["toplam"]);
                            // Strict greater-than keeps the earliest target when totals are equal.
                            if (toplam > enIyiToplam)
                            {
                                enIyiToplam = toplam;
                                enIyiIstek = r["istek"].ToString();
                            }
                        }
                    }
                    // The last group is evaluated after the reader ends, and a single commit
                    // writes all differences.
                    aday_olarakdegerlendir();
                    tx.Commit();
                }
            }
            return ozet;
        }

        private async Task<int> PttFarklariGonderAsync(int farkSayisi, string etiket)
        {
            // Expected number of packages, for log lines only: 2500 differences give 3.
            int toplamPaket = (int)Math.Ceiling(farkSayisi / (double)PttKarsilastirmaPaketBoyutu);
            int paketNo = 0;
            int alinanToplam = 0;
            // Keyset paging by rowid: each read takes the next 1000 rows after the last rowid
            // seen.
            long sonRowid = 0;
            int ardArdaCoken = 0;
            while (true)
            {
                var paket = new List<ProductStockPriceRequest>();
                using (var conn = new SQLiteConnection(PttKarsilastirmaDb))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(
                        "SELECT rowid, istek FROM ptt_fark WHERE magaza = @m AND rowid > @r ORDER BY rowid LIMIT @n;", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magazaKey);
                        cmd.Parameters.AddWithValue("@r", sonRowid);
                        cmd.Parameters.AddWithValue("@n", PttKarsilastirmaPaketBoyutu);
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                sonRowid = Convert.ToInt64(r["rowid"]);
                                paket.Add(PttJsondanIstek(Newtonsoft.Json.Linq.JObject.Parse(r["istek"].ToString())));
                            }
                        }
                    }
                }
                // An empty read means every difference has been handled.
                if (paket.Count == 0) break;

                paketNo++;
                bool gitti = false;
                // 5 dakika reddinde paket 5 dk sonra bir kez daha gönderilir
                for (int tur = 1; tur <= 2 && !gitti; tur++)
                {
                    // Up to three attempts per round, each on a new client; an answered call ends
                    // the round.
                    for (int deneme = 1; deneme <= 3; deneme++)
                    {
                        var ist = YeniPttIstemcisiOlustur();
                        try
                        {
                            LogYaz(etiket + " paket " + paketNo + "/" + Math.Max(toplamPaket, paketNo) + " gönderiliyor ("
                                 + paket.Count + " ürün" + (tur > 1 ? ", 5 dk sonraki tekrar" : "") + ")\n");
                            var g = await Task.Run(() => ist.UpdateProductsStockPrice(paket.ToArray())).ConfigureAwait(false);
                            try { ist.Close(); } catch { ist.Abort(); }
                            // The accepted count comes from CevabiKaydet, which also queues the
                            // TrackingId.
                            int alinan = CevabiKaydet(g, paketNo, paket.Count);
                            ardArdaCoken = 0;
                            // Only a five-minute rejection in the first round causes a wait and a
                            // resend; leaving the attempt loop with gitti false lets the outer
                            // loop run round 2.
                            if (alinan == 0 && tur == 1 && g != null && PttBesDakikaReddiMi(g))
                            {
                                LogYaz(etiket + " PttAVM aynı isteği 5 dakika içinde kabul etmiyor; 5 dk 15 sn bekleyip bir kez yeniden gönderilecek.\n");
                                await Task.Delay(PttTekrarBeklemesi).ConfigureAwait(false);
                                break;
                            }
                            alinanToplam += alinan;
                            gitti = true;
                            if (alinan == 0)
                                LogYaz(etiket + "[RET] paket " + paketNo + " PttAVM tarafından işleme alınmadı" + PttRetSebebi(g) + "\n");
                            break;
                        }
                        catch (Exception ex)
                        {
                            try { ist.Abort(); } catch { }
                            LogYaz(etiket + "[HATA] paket " + paketNo + " deneme " + deneme + "/3: " + ex.Message + "\n");
                            if (deneme < 3)
                            {
                                // Waits 10 s after the first failure and 20 s after the second.
                                await Task.Delay(deneme * 10000).ConfigureAwait(false);
                            }
                            else
                            {
                                // SIRADAKI PAKETTEN DEVAM
                                gitti = true;
                                // A package that failed all attempts is skipped; two such packages
                                // in a row stop the sending.
                                ardArdaCoken++;
                                LogYaz(etiket + "[PARTİ ATLANDI] paket " + paketNo + " gönderilemedi; sıradakine geçiliyor.\n");
                                if (ardArdaCoken >= 2)
                                {
                                    LogYaz(etiket + "[DURDU] Art arda 2 paket gönderilemedi — PttAVM yanıt vermiyor; kalan paketler gönderilmedi.\n");
                                    // Returns the accepted total so far; the remaining differences
                                    // stay in ptt_fark until the file or the store's rows are
                                    // removed.
                                    return alinanToplam;
                                }
                            }
                        }
                    }
                }
                await Task.Delay(500).ConfigureAwait(false);
            }
            return alinanToplam;
        }

        // PttAVM stok/fiyat karşılaştırması: mağazanın ilanları okunur, yalnız farklı olanlar gönderilir
        public async Task KarsilastirmaliStokFiyatGuncelleAsync(List<string> tedarikciler)
        {
            // Comparison-based stock/price update for one store over several suppliers: it reads
            // the PttAVM listing, writes targets for each supplier, computes differences and sends
            // only those. If the listing cannot be read completely, it sends every product of each
            // supplier through StokFiyatGuncelleTumAsync, so stocks are still updated.
            string etiket = "[PTT][KARŞILAŞTIRMA]";
            // Without suppliers there is nothing to compare, and the lock and file are not
            // touched.
            if (tedarikciler == null || tedarikciler.Count == 0)
            {
                LogYaz(etiket + " " + magazaKey + " → bağlı tedarikçi yok; mağaza atlandı.\n");
                return;
            }

            // Aynı mağaza için karşılaştırmalar sırayla çalışır
            var kilit = _pttKarsilastirmaKilitleri.GetOrAdd(magazaKey ?? "", _ => new SemaphoreSlim(1, 1));
            // Waits for other comparisons of the same store, then registers as active;
            // PttKarsilastirmaBirak in finally reverses the registration.
            await kilit.WaitAsync().ConfigureAwait(false);
            PttKarsilastirmaBasla();
            try
            {
                // Tables are created if missing, and this store's leftover rows are removed before
                // reading.
                PttKarsilastirmaDbHazirla();
                PttKarsilastirmaTemizle(magazaKey);

                LogYaz("\n=== [PTTAVM][KARŞILAŞTIRMALI STOK + FİYAT] " + magazaKey + " (" + string.Join(", ", tedarikciler) + ") ===\n");
                LogYaz(etiket + " PttAVM'deki ilanlar okunuyor...\n");

                var ilan = await PttIlanlariCekAsync(etiket).ConfigureAwait(false);
                if (!ilan.Tamam)
                {
                    LogYaz(etiket + "[UYARI] " + magazaKey + " → " + ilan.Sebep
                         + ". Stoklar güncel kalsın diye bu mağazada eski yöntemle tedarikçinin tüm ürünleri gönderiliyor.\n");
                    // Partial listing rows are dropped so they cannot mix into a later comparison.
                    try { PttKarsilastirmaTemizle(magazaKey); } catch { }
                    // Each supplier runs separately, so an error in one is logged and the next
                    // still runs.
                    foreach (string ted in tedarikciler)
                    {
                        try { await StokFiyatGuncelleTumAsync(ted).ConfigureAwait(false); }
                        catch (Exception ex) { LogYaz("[PTT][ESKİ YOL][HATA] " + magazaKey + " / " + ted + ": " + ex.Message + "\n"); }
                    }
                    return;
                }
                int ilanSayisi = PttIlanSayisi(magazaKey);
                // An empty listing means nothing to compare; no targets are written.
                if (ilanSayisi == 0)
                {
                    LogYaz(etiket + " " + magazaKey + " → PttAVM'de ilan yok; gönderim yapılmadı.\n");
                    return;
                }
                LogYaz(etiket + " " + magazaKey + " → PttAVM'de " + ilanSayisi + " ilan okundu.\n");

                // sira is shared across all suppliers, so target numbers stay unique and in
                // insertion order.
                long sira = 0;
                Func<long> siraVer = () => ++sira;
                var ornekKodlar = new List<string>();
                foreach (string ted in tedarikciler)
                {
                    var h = await PttHedefleriYazAsync(ted, siraVer).ConfigureAwait(false);
                    // Up to three sample codes in total, taken from the first suppliers that
                    // produced them.
                    foreach (string oz in h.OrnekKodlar)
                        if (ornekKodlar.Count < 3) ornekKodlar.Add(oz);
                    LogYaz(etiket + " " + magazaKey + " / " + ted + " → " + h.Okunan + " ürün okundu, PttAVM'de ilanı olan " + h.IlaniOlan + " ürün."
                         + (h.FiyatsizStokSifir > 0 ? " Kâr oranı tanımlı olmayan ya da fiyatı 0 olan " + h.FiyatsizStokSifir + " ürün/varyantın stoğu 0 gidecek, fiyatı gönderilmeyecek." : "")
                         + (h.IstekYok > 0 ? " Varyant başlığı/değeri olmadığı için gönderilemeyen " + h.IstekYok + " ürün." : "") + "\n");
                }

                var ozet = PttFarklariHesapla(magazaKey);
                // Listings that no target matched are counted as the listing total minus Eslesen
                // and are never sent.
                LogYaz(etiket + " " + magazaKey + " → bize ait " + ozet.Eslesen + " ilan, zaten güncel " + ozet.Guncel
                     + ", farklı " + ozet.Farkli + " (stok farkı " + ozet.StokFarki + ", fiyat farkı " + ozet.FiyatFarki + ")"
                     + (ozet.VaryantYok > 0 ? ", PttAVM'de bir varyantı bulunmayan " + ozet.VaryantYok : "")
                     + ". PttAVM'de olup bizim listemizde olmayan " + Math.Max(0, ilanSayisi - ozet.Eslesen) + " ilana dokunulmadı.\n");
                if (ozet.Cakisma > 0)
                    LogYaz(etiket + " " + magazaKey + " → aynı barkod bizde birden fazla üründen geliyor: " + ozet.Cakisma + " ilanda stoğu fazla olan ürün seçildi.\n");
                // Eşleşme hiç yoksa teşhis için örnek kodlar yazılır
                if (ozet.Eslesen == 0)
                {
                    // Up to three listing barcodes are shown next to our sample codes, so
                    // differing formats can be seen in the log.
                    var ornekIlan = new List<string>();
                    using (var c3 = new SQLiteConnection(PttKarsilastirmaDb))
                    {
                        c3.Open();
                        using (var cmd = new SQLiteCommand("SELECT barkod FROM ptt_ilan WHERE magaza = @m LIMIT 3;", c3))
                        {
                            cmd.Parameters.AddWithValue("@m", magazaKey);
                            using (var r = cmd.ExecuteReader()) { while (r.Read()) ornekIlan.Add(r.GetValue(0)?.ToString()); }
                        }
                    }
                    LogYaz(etiket + " " + magazaKey + " → PttAVM'deki ilanların hiçbiri bizim ürünlerle eşleşmedi. PttAVM'deki örnek barkodlar: "
                         + string.Join(", ", ornekIlan) + " — bizim ürünlerden üretilen örnek kodlar: " + string.Join(", ", ornekKodlar)
                         + ". Kodlar farklı biçimdeyse mağazanın kod değiştirme ayarını kontrol edin; aynıysa bu ilanlar başka bir kaynaktan açılmıştır.\n");
                }

                // Nothing differs, so nothing is sent.
                if (ozet.Farkli == 0)
                {
                    LogYaz(etiket + " " + magazaKey + " → her şey güncel; gönderim yapılmadı.\n");
                    return;
                }
                // Sends only the rows in ptt_fark, in packages of 1000.
                int alinan = await PttFarklariGonderAsync(ozet.Farkli, etiket).ConfigureAwait(false);
                LogYaz("[PTT][BİTTİ] " + magazaKey + " → " + ozet.Farkli + " farklı üründen " + alinan + " tanesi PttAVM tarafından işleme alındı.\n");
            }
            catch (Exception ex)
            {
                LogYaz(etiket + "[HATA] " + magazaKey + " → " + ex.Message + "\n");
            }
            finally
            {
                // The counter is released first, which may delete the shared file, then the store
                // lock, then the shared client is closed.
                try { PttKarsilastirmaBirak(magazaKey); } catch { }
                kilit.Release();
                Bitir();
            }
        }
    }
}
