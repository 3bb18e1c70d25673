/*
 * Sends stock or price updates for one Amazon store and supplier, and sets up Hepsiburada menus,
 * forms and a cached inventory SKU set. For Amazon, it reads the supplier's blacklist, then pages
 * through the supplier's products 200 rows at a time. Each page is turned into SKU/stock/price
 * work items, then into JSON patch messages for SKUs already registered in the store, and all
 * messages go out at the end in one feed call. The full update runs that routine for every
 * subscribed store and each linked supplier, stock first and then price, with one semaphore
 * serialising the runs. The Hepsiburada part caches one inventory SKU set per store behind a
 * semaphore and keeps a separate per-merchant lock so only one inventory download runs at a time.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form
    {
        // =========================================================================
        // AMAZON MANUEL ÜRÜN VERİ GÖNDERME
        // =========================================================================
        //
        // Tedarikçinin ürünleri sayfa sayfa okunur, stok veya fiyat hesaplanır ve yalnızca
        // bu mağazada kayıtlı SKU'su olan ürünler JSON feed ile toplu olarak gönderilir.

        private async System.Threading.Tasks.Task amazon_manuel_stok_fiyat_guncelleme(string magazaAdi, string magazaId, string tedarikci, bool stokMu)
        {
            // Only one Amazon update runs at a time. The finally block releases this lock on every
            // exit, including the early returns for "no registered SKUs" and "no messages".
            await _amazonUpdateLock.WaitAsync();
            string etiket = stokMu ? "[AMZ-STOK]" : "[AMZ-FIYAT]";
            try
            {
                // The first token is requested with the flag false. The client also gets a
                // callback that requests it again with the flag true, for when it needs a fresh
                // one.
                string dinamikAmazonToken = await AmazonMagazaManager.AccessTokenAlAsync(_amazonEngineHttp, magazaId, false);

                Opencart_Pazaryeri_Entegrasyonu.Services.AmazonApiClient api = new Opencart_Pazaryeri_Entegrasyonu.Services.AmazonApiClient(
                    dinamikAmazonToken,
                    magazaId,
                    ct => AmazonMagazaManager.AccessTokenAlAsync(_amazonEngineHttp, magazaId, true));

                // Sadece gerçekten gönderilmiş (kayıtlı SKU'su olan) ürünlere istek atılır.
                Dictionary<string, string> kayitliSkular = await AmazonKayitliSkulariGetirAsync(magazaId);
                // kayitliSkular maps a sent SKU to its Amazon product code. The lookup at the
                // message-building step drops any work item whose SKU is not a key here.
                UIThreadHelper.AppendTextSafe(richTextBox1, "\n" + etiket + " " + magazaAdi + "/" + tedarikci + " → başladı. Hedef: ürün bazlı eşleştirmeyle gönderilmiş " + kayitliSkular.Count + " kayıtlı SKU (diğer ürünlere istek atılmaz).\n");
                if (kayitliSkular.Count == 0)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, etiket + " Bu mağazaya hiç ürün gönderilmemiş; yapılacak iş yok.\n");
                    return;
                }

                // Messages from every page pile up here and are sent in a single feed call after
                // paging ends.
                List<(string Sku, string ProductCode, JArray PatchListesi)> feedMesajlari = new List<(string Sku, string ProductCode, JArray PatchListesi)>();

                // WAL journal mode plus a 15000 ms busy timeout let this reader wait on locks
                // instead of failing at once while other code writes the same file.
                string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
                // This one store key is used for the blacklist, critical stock, price rules and
                // code resolution, so all of them must be stored in the same format.
                string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

                // Kara listedeki ürünler yalnızca okunur (kara_liste.sqlite dosyasına dokunulmaz).
                var yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Blacklist codes are trimmed and matched case-insensitively, and blank values are
                // skipped, so " ab1 " and "AB1" both block product AB1.
                using (var klConn = new System.Data.SQLite.SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
                {
                    await klConn.OpenAsync();
                    using (var klCmd = klConn.CreateCommand())
                    {
                        klCmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = 'Amazon' AND magaza = @m AND tedarikci = @t";
                        klCmd.Parameters.AddWithValue("@m", magazaForDb);
                        klCmd.Parameters.AddWithValue("@t", tedarikci);
                        using (var klRdr = await klCmd.ExecuteReaderAsync())
                        {
                            while (await klRdr.ReadAsync())
                            {
                                var k = klRdr["urun_kodu"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(k)) yasakliKodlar.Add(k.Trim());
                            }
                        }
                    }
                }

                // Paging state: offset moves by 200 per page, and hasMore stays true until a page
                // returns fewer than 200 rows.
                int offset = 0;
                bool hasMore = true;
                // atlanan counts work items dropped because their SKU was never registered or has
                // no product code.
                int atlanan = 0;

                while (hasMore)
                {
                    // --- 1. Sayfayı TEK bağlantıdan oku, hemen kapat ---
                    var isler = new List<(string Sku, int Stok, decimal Fiyat, bool KaldirilacakMi)>();
                    // A new connection is opened for each page and disposed before messages are
                    // built. The critical stock value below is also read again on each page.
                    using (var rConn = new System.Data.SQLite.SQLiteConnection(connStr))
                    {
                        await rConn.OpenAsync();

                        // Kritik stok mağaza/tedarikçi düzeyinde (her ürüne uygulanır).
                        int kritikStok = await GetKritikStokMagazaTedarikciAsync(rConn, "Amazon", magazaForDb, tedarikci?.Trim() ?? string.Empty);

                        // ORDER BY rowid keeps the row order fixed between pages, so LIMIT/OFFSET
                        // neither skips nor repeats rows. Offset is a local int, not user input.
                        string query = @"
SELECT urun_kodu, stok, fiyat, kategori_yolu
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
ORDER BY rowid
LIMIT " + 200 + " OFFSET " + offset;

                        using (var cmd = new System.Data.SQLite.SQLiteCommand(query, rConn))
                        {
                            cmd.Parameters.AddWithValue("@kaynak", tedarikci);

                            using (var rdr = await cmd.ExecuteReaderAsync())
                            {
                                // rowCount counts every row read, including rows skipped for a
                                // blank code, so the end-of-data check depends on rows returned,
                                // not items produced.
                                int rowCount = 0;
                                while (await rdr.ReadAsync())
                                {
                                    rowCount++;
                                    string urunKodu = rdr["urun_kodu"]?.ToString()?.Trim();
                                    if (string.IsNullOrWhiteSpace(urunKodu)) continue;

                                    string kategoriYolu = rdr["kategori_yolu"]?.ToString()?.Trim() ?? "";

                                    // A failed parse leaves stok at 0. The TryParse results are
                                    // deliberately ignored.
                                    int.TryParse(rdr["stok"]?.ToString() ?? "0", out int stok);
                                    // Invariant culture with NumberStyles.Any reads "12.50" as
                                    // 12.50 whatever the machine locale is. Text that cannot be
                                    // parsed becomes 0 and is skipped later in price mode.
                                    decimal.TryParse(rdr["fiyat"]?.ToString() ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out decimal fiyat);

                                    // The brand is looked up only in price mode, where the brand
                                    // rule needs it. Stock mode skips this query.
                                    string urunMarka = stokMu ? "" : await GetProductBrandFromUrunTablosuAsync(rConn, tedarikci, urunKodu);

                                    // Varyantı olan ürünlerde her varyant ayrı ürün olarak stok/fiyat/SKU eşlemesiyle
                                    // işlenir; varyantı olmayan ürünler urun_kodu üzerinden gönderilir.
                                    List<(string VarUrunKodu, int Stok, string Fiyat)> varyantlar = await GetVariantDetailsAsync(rConn, tedarikci, urunKodu);
                                    // When variants exist, only the variants produce items. The
                                    // continue after the loop keeps the parent row from also being
                                    // sent under its own code.
                                    if (varyantlar != null && varyantlar.Count > 0)
                                    {
                                        foreach (var v in varyantlar)
                                        {
                                            // The true argument resolves a variant code, and the
                                            // non-variant path passes false. A variant with no
                                            // resolved code is dropped.
                                            string vFinal = await ResolveAmazonProductCodeAsync(rConn, magazaForDb, tedarikci, v.VarUrunKodu, true, false);
                                            if (string.IsNullOrWhiteSpace(vFinal)) continue;
                                            // A variant counts as blacklisted if either its own
                                            // code or its parent's code is on the list.
                                            bool vYasakli = yasakliKodlar.Contains(v.VarUrunKodu) || yasakliKodlar.Contains(urunKodu);
                                            if (stokMu)
                                            {
                                                // Stock is clamped in order: blacklisted goes to 0,
                                                // negative goes to 0, then anything at or below a
                                                // positive critical stock goes to 0. For example,
                                                // with kritikStok 3, stock 3 sends 0 and stock 4
                                                // sends 4. kritikStok 0 turns the threshold off.
                                                int stVar = v.Stok;
                                                if (vYasakli) stVar = 0;
                                                if (stVar < 0) stVar = 0;
                                                if (kritikStok > 0 && stVar <= kritikStok) stVar = 0;
                                                isler.Add((vFinal, stVar, 0, false));
                                                continue;
                                            }
                                            // Fiyat kategori → marka → aralıklı → sabit sırasıyla hesaplanır;
                                            // hiçbiriyle eşleşmeyen varyant atlanır.
                                            if (vYasakli) { isler.Add((vFinal, 0, 0, true)); continue; }
                                            decimal vBase;
                                            // A missing or unparsable variant price becomes 0, and
                                            // the next line skips any base price of 0 or less.
                                            decimal.TryParse(v.Fiyat ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out vBase);
                                            if (vBase <= 0) continue;
                                            // Each rule is tried only while no earlier rule has
                                            // returned a value: category path, then brand, then
                                            // the "Aralıklı" type, then the "Sabit" type.
                                            decimal? vNew = await GetAdjustedPriceAsync(rConn, "Amazon", magazaForDb, tedarikci, "kategori", kategoriYolu, vBase);
                                            if (!vNew.HasValue) vNew = await GetAdjustedPriceAsync(rConn, "Amazon", magazaForDb, tedarikci, "marka", urunMarka, vBase);
                                            if (!vNew.HasValue) vNew = await GetAdjustedPriceAsync(rConn, "Amazon", magazaForDb, tedarikci, "tip", "Aralıklı", vBase);
                                            if (!vNew.HasValue) vNew = await GetAdjustedPriceAsync(rConn, "Amazon", magazaForDb, tedarikci, "tip", "Sabit", vBase);
                                            if (vNew.HasValue) isler.Add((vFinal, 0, vNew.Value, false));
                                        }
                                        continue;
                                    }
                                    // Products without variants are resolved by their own
                                    // urun_kodu with the variant flag false.
                                    string finalCode = await ResolveAmazonProductCodeAsync(rConn, magazaForDb, tedarikci, urunKodu, false, false);
                                    if (string.IsNullOrWhiteSpace(finalCode)) continue;

                                    bool kaldirilacakMi = yasakliKodlar.Contains(urunKodu);

                                    // Kara listedeki ürünlerin stoğu 0 olarak gönderilir.
                                    if (stokMu)
                                    {
                                        // In stock mode a blacklisted product is sent with
                                        // quantity 0 and the removal flag stays false.
                                        var newStok = kaldirilacakMi ? 0 : stok;
                                        if (newStok < 0) newStok = 0;
                                        if (kritikStok > 0 && newStok <= kritikStok) newStok = 0;
                                        isler.Add((finalCode, newStok, 0, false));
                                        continue;
                                    }

                                    // Fiyat güncellemesinde kara listedeki ürünler kaldırılacak olarak işaretlenir.
                                    if (kaldirilacakMi)
                                    {
                                        // The removal flag makes the message step send a quantity
                                        // patch of 0 instead of a price.
                                        isler.Add((finalCode, 0, 0, true));
                                        continue;
                                    }

                                    // Products with a price of 0, negative or unparsable get no
                                    // price update.
                                    if (fiyat <= 0) continue;

                                    // Fiyat hesabı: kategori > marka > artış tipi "Aralıklı" > artış tipi "Sabit".
                                    // Hiçbiriyle eşleşmezse ürün gönderilmez.
                                    decimal? newPrice = await GetAdjustedPriceAsync(
                                        rConn, "Amazon", magazaForDb, tedarikci,
                                        "kategori", kategoriYolu, fiyat);
                                    if (!newPrice.HasValue)
                                        newPrice = await GetAdjustedPriceAsync(
                                            rConn, "Amazon", magazaForDb, tedarikci,
                                            "marka", urunMarka, fiyat);
                                    if (!newPrice.HasValue)
                                        newPrice = await GetAdjustedPriceAsync(
                                            rConn, "Amazon", magazaForDb, tedarikci,
                                            "tip", "Aralıklı", fiyat);
                                    if (!newPrice.HasValue)
                                        newPrice = await GetAdjustedPriceAsync(
                                            rConn, "Amazon", magazaForDb, tedarikci,
                                            "tip", "Sabit", fiyat);

                                    if (newPrice.HasValue)
                                        isler.Add((finalCode, 0, newPrice.Value, false));
                                }

                                // A short page marks the end. For example, 450 rows give pages at
                                // offsets 0, 200 and 400, and the third returns 50 rows. With
                                // exactly 400 rows, one more query returns 0 rows and ends the
                                // loop.
                                if (rowCount < 200)
                                    hasMore = false;
                            }
                        }
                    }
                    // The offset moves forward even on the last page. It is not read again after
                    // the loop ends.
                    offset += 200;

                    // --- 2. Gönderilecek mesajları bağlantı kapandıktan SONRA hazırla ---
                    foreach (var t in isler)
                    {
                        // Work items are checked against the registered SKU map only here, after
                        // the database work for them has already been done.
                        if (!kayitliSkular.TryGetValue(t.Sku, out string productCode) || string.IsNullOrWhiteSpace(productCode))
                        {
                            atlanan++;
                            continue;
                        }

                        JArray patchListesi = new JArray();
                        // Stok güncellemesinde ve kaldırılacak ürünlerde miktar, diğer fiyat
                        // güncellemelerinde satış fiyatı gönderilir.
                        if (stokMu || t.KaldirilacakMi)
                        {
                            // Stock updates and blacklisted price items both send a quantity patch
                            // on the DEFAULT fulfillment channel. For removals t.Stok is 0.
                            patchListesi.Add(new JObject
                            {
                                ["op"] = "replace",
                                ["path"] = "/attributes/fulfillment_availability",
                                ["value"] = new JArray(new JObject
                                {
                                    ["fulfillment_channel_code"] = "DEFAULT",
                                    ["quantity"] = t.Stok
                                })
                            });
                        }
                        // Only items that are not removals in price mode get an offer patch. It
                        // carries the computed price as value_with_tax in TRY for the fixed
                        // marketplace id.
                        if (!stokMu && !t.KaldirilacakMi)
                        {
                            patchListesi.Add(new JObject
                            {
                                ["op"] = "replace",
                                ["path"] = "/attributes/purchasable_offer",
                                ["value"] = new JArray(new JObject
                                {
                                    ["marketplace_id"] = "A33AVAJ2PDY3EV",
                                    ["currency"] = "TRY",
                                    ["our_price"] = new JArray(new JObject
                                    {
                                        ["schedule"] = new JArray(new JObject { ["value_with_tax"] = t.Fiyat })
                                    })
                                })
                            });
                        }

                        // The product code from the registered map goes with each message for use
                        // by the feed sender.
                        feedMesajlari.Add((t.Sku, productCode, patchListesi));
                    }
                }

                if (feedMesajlari.Count == 0)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, etiket + " Gönderilecek mesaj yok (atlanan: " + atlanan + ").\n");
                    return;
                }

                UIThreadHelper.AppendTextSafe(richTextBox1, etiket + " " + feedMesajlari.Count + " mesaj hazırlandı; feed ile toplu gönderiliyor...\n");

                // The feed sender returns three counts: accepted messages, invalid messages and
                // feed errors.
                var (kabul, gecersiz, hata) = await AmazonListingFeedGonderAsync(api, feedMesajlari, etiket);

                UIThreadHelper.AppendTextSafe(richTextBox1, etiket + " Tamamlandı. Kabul edilen: " + kabul + " | Geçersiz: " + gecersiz + " | Feed hatası: " + hata + " | Atlanan (Amazon'a hiç gönderilmemiş): " + atlanan + "\n");
            }
            catch (Exception ex)
            {
                // Any exception in the body is logged here and not rethrown, so the caller's catch
                // blocks do not see these failures.
                UIThreadHelper.AppendTextSafe(richTextBox1, etiket + "[ERR] " + ex.Message + "\n");
            }
            finally
            {
                _amazonUpdateLock.Release();
            }
        }

        /// <summary>
        /// Runs a stock pass and then a price pass for every supplier of every subscribed Amazon
        /// store, one after another.
        /// </summary>
        private async Task AmazonTamStokFiyatGuncellemeAsync()
        {
            JArray magazalar;
            try
            {
                // If the store list cannot be fetched, the error is logged and nothing is updated.
                magazalar = await FetchMagazalarAsync(AmazonAboneliksizUrl, GlobalSettings.Token);
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[AMZ][TAM][ERR] Mağaza listesi alınamadı: " + ex.Message + "\n");
                return;
            }
            if (magazalar == null || magazalar.Count == 0)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[AMZ][TAM] Aboneliği devam eden mağaza bulunamadı.\n");
                return;
            }

            foreach (JToken magaza in magazalar)
            {
                string magazaAdi = magaza["magaza_adi"]?.ToString();
                string magazaId = magaza["magaza_id"]?.ToString();
                // Stores missing a name or id are logged and skipped, because both are needed for
                // the store key and the token.
                if (string.IsNullOrWhiteSpace(magazaAdi) || string.IsNullOrWhiteSpace(magazaId))
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[AMZ][TAM] Eksik mağaza bilgisi, atlandı: " + magazaAdi + " (ID=" + magazaId + ")\n");
                    continue;
                }

                // Suppliers are looked up with the same store key format the update routine uses.
                List<string> tedarikciler = await PlatformMagazaTedarikcileriAsync("Amazon", FormatMagazaForDb(magazaAdi, magazaId));
                if (tedarikciler.Count == 0)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[AMZ][TAM] " + magazaAdi + " → bağlı tedarikçi yok, atlandı.\n");
                    continue;
                }

                foreach (string tedarikci in tedarikciler)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[AMZ][TAM] " + magazaAdi + " / " + tedarikci + " → tüm ürünlerin stok ve fiyatı gönderiliyor...\n");
                    try
                    {
                        // Stock and price sit in separate try blocks, so the price pass still runs
                        // after a failed stock pass. Each pass takes the update lock in turn.
                        await amazon_manuel_stok_fiyat_guncelleme(magazaAdi, magazaId, tedarikci, true);
                    }
                    catch (Exception ex)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, "[AMZ][TAM][ERR] " + magazaAdi + " / " + tedarikci + " stok: " + ex.Message + "\n");
                    }
                    try
                    {
                        await amazon_manuel_stok_fiyat_guncelleme(magazaAdi, magazaId, tedarikci, false);
                    }
                    catch (Exception ex)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, "[AMZ][TAM][ERR] " + magazaAdi + " / " + tedarikci + " fiyat: " + ex.Message + "\n");
                    }
                }
            }
        }

        /// <summary>
        /// Adds Hepsiburada items to contextMenuStrip3 and does nothing when the menu is null. The
        /// lead-time item goes right after toolStripMenuItem13, or at the end if that item is
        /// absent. The two old manual full-update items are hidden, and the combined item takes the
        /// old stock item's position, or the end. The inventory item is appended last.
        /// </summary>
        private void HbEsitlemeMenusunuKur()
        {
            if (contextMenuStrip3 == null) return;

            var envanterMenusu = new ToolStripMenuItem("Envanter (Hepsiburada ile karşılaştır)");
            envanterMenusu.Click += (s, e) =>
            {
                // The inventory form is reused while it is still open and created again once it
                // has been disposed.
                if (_hbEsitlemeFormu == null || _hbEsitlemeFormu.IsDisposed)
                    _hbEsitlemeFormu = new Hb_esitleme_merkezi(this);
                _hbEsitlemeFormu.Show();
                _hbEsitlemeFormu.BringToFront();
            };

            var terminMenusu = new ToolStripMenuItem("Fiyata Göre Termin Süresi Güncelle");
            terminMenusu.Click += (s, e) => HbTerminFormunuAc();

            int terminSirasi = contextMenuStrip3.Items.IndexOf(toolStripMenuItem13);
            if (terminSirasi < 0)
                contextMenuStrip3.Items.Add(terminMenusu);
            else
                contextMenuStrip3.Items.Insert(terminSirasi + 1, terminMenusu);

            if (tamStokGüncellemeManuelToolStripMenuItem != null)
                tamStokGüncellemeManuelToolStripMenuItem.Visible = false;
            if (tamFiyatGüncellemeManuelToolStripMenuItem != null)
                tamFiyatGüncellemeManuelToolStripMenuItem.Visible = false;

            var tamGuncellemeMenusu = new ToolStripMenuItem("Tam Stok + Fiyat Güncelleme (karşılaştırmalı)");
            // The combined full update calls the all-stores sync with false.
            tamGuncellemeMenusu.Click += async (s, e) => await HbTumMagazalariEsitleAsync(false);

            int tamSirasi = contextMenuStrip3.Items.IndexOf(tamStokGüncellemeManuelToolStripMenuItem);
            if (tamSirasi < 0) tamSirasi = contextMenuStrip3.Items.Count;
            contextMenuStrip3.Items.Insert(tamSirasi, tamGuncellemeMenusu);

            contextMenuStrip3.Items.Add(envanterMenusu);
            HbDuzenlenecekMenusunuKur();
        }

        public void HbSonucFormunuAc()
        {
            // Keeps a single results window, restores it from minimised and brings it to the
            // front.
            if (_hbSonucFormu == null || _hbSonucFormu.IsDisposed)
                _hbSonucFormu = new Hb_gonderim_sonuclari(this);
            _hbSonucFormu.Show();
            _hbSonucFormu.WindowState = FormWindowState.Normal;
            _hbSonucFormu.BringToFront();
        }

        /// <summary>
        /// Clearing the cache makes the next inventory request rebuild each store's SKU set from
        /// the database.
        /// </summary>
        public void HbEnvanterKapisiOnbelleginiTemizle()
        {
            lock (_hbEnvanterKumeOnbellek)
            {
                _hbEnvanterKumeOnbellek.Clear();
            }
        }

        /// <summary>
        /// The cache key is "[name, id]" with both parts trimmed. A cache hit returns at once. On a
        /// miss, the semaphore lets one caller build the set while the others wait, and the check
        /// is repeated after the wait so waiting callers reuse the set that was just built. The
        /// same HashSet instance is handed to every caller.
        /// </summary>
        public async Task<HashSet<string>> HbEnvanterSkuKumesiniHazirlaAsync(string magazaAdi, string merchantId, string servisAnahtari, RichTextBox log, CancellationToken ct)
        {
            string magaza = "[" + (magazaAdi ?? "").Trim() + ", " + (merchantId ?? "").Trim() + "]";
            lock (_hbEnvanterKumeOnbellek)
            {
                if (_hbEnvanterKumeOnbellek.TryGetValue(magaza, out var onbellektekiKume))
                    return onbellektekiKume;
            }

            await _hbEnvanterKapiKilidi.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                lock (_hbEnvanterKumeOnbellek)
                {
                    if (_hbEnvanterKumeOnbellek.TryGetValue(magaza, out var onbellektekiKume))
                        return onbellektekiKume;
                }

                Services.HepsiburadaEsitlemeDb.TablolariHazirla();
                // The inventory is downloaded only when nothing is stored for this store yet. Once
                // any rows exist, the set comes from the stored data without a new download.
                if (Services.HepsiburadaEsitlemeDb.EnvanterSayisi(magaza) == 0)
                {
                    EsitlemeLog(log, "[HB][ENVANTER][" + magazaAdi + "] Bu mağazanın ürün listesi daha önce hiç indirilmemiş; gönderimden önce Hepsiburada'dan okunuyor...");
                    try
                    {
                        await HbEnvanteriCekAsync(magazaAdi, merchantId, servisAnahtari, log, ct, null).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is passed on to the caller. Other download errors are only
                        // logged, and the set is then built from whatever the database holds,
                        // possibly empty, and cached.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        EsitlemeLog(log, "[HB][ENVANTER][" + magazaAdi + "] Liste indirilemedi: " + ex.Message);
                    }
                }

                HashSet<string> kume = Services.HepsiburadaEsitlemeDb.EnvanterSkuKumesi(magaza);
                lock (_hbEnvanterKumeOnbellek)
                {
                    _hbEnvanterKumeOnbellek[magaza] = kume;
                }
                return kume;
            }
            finally
            {
                _hbEnvanterKapiKilidi.Release();
            }
        }

        public async Task<int> HbEnvanteriCekAsync(string magazaAdi, string merchantId, string servisAnahtari, RichTextBox log, CancellationToken iptal, StrongBox<bool> tamGeldi = null)
        {
            // Each trimmed merchant id gets its own semaphore, so downloads for the same merchant
            // never overlap while different merchants can run in parallel.
            SemaphoreSlim kilit = _hbEnvanterCekimKilitleri.GetOrAdd((merchantId ?? "").Trim(), _ => new SemaphoreSlim(1, 1));
            // WaitAsync(0) tries to take the lock without waiting. Only when it is busy is the
            // wait logged before blocking, and that wait can be cancelled.
            if (!await kilit.WaitAsync(0).ConfigureAwait(false))
            {
                EsitlemeLog(log, "[HB][ENVANTER][" + magazaAdi + "] Bu mağazanın listesi başka bir işlem tarafından çekiliyor; bitmesi bekleniyor...");
                await kilit.WaitAsync(iptal).ConfigureAwait(false);
            }
            try
            {
                return await HbEnvanteriCekIcAsync(magazaAdi, merchantId, servisAnahtari, log, iptal, tamGeldi).ConfigureAwait(false);
            }
            finally
            {
                // Release happens only after the lock was acquired. A cancelled wait throws before
                // the try block, so nothing is released for it.
                kilit.Release();
            }
        }
    }
}
