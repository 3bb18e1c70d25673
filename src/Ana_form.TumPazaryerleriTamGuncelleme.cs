/*
 * Pushes stock and price updates from the local SQLite product table to ÇiçekSepeti, and
 * coordinates full stock-and-price runs across marketplaces. The manual stock and price methods
 * read one supplier's rows from urun_tablosu 100 at a time. For each product or variant they look
 * up its marketplace code and build a JSON item, then send the items in chunks through
 * CiceksepetiApiClient with a pause after each chunk. Both methods acquire _ciceksepetiUpdateLock
 * before any work and release it in finally. The full ÇiçekSepeti run fetches subscribed stores,
 * finds each store's linked suppliers and hands them to a comparison-based updater. The platform
 * launchers go through TamCalistirAsync, which keeps a per-key running flag in the shared
 * _tamCalisanlar dictionary so the same platform cannot run twice at once.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Data.SQLite;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Opencart_Pazaryeri_Entegrasyonu.Services;


using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Drawing;
using System.Linq;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.Security;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Sends stock quantities for one store and supplier. It loads that store's blacklist once,
        /// then pages through the supplier's products. A product with variants sends one item per
        /// mapped variant, and one without variants sends a single item. Rows with no marketplace
        /// code mapping are dropped without a log line.
        /// </summary>
        private async Task ciceksepeti_manuel_stok_guncelleme(string magazaAdi, string magazaId, string tedarikci, string apiKey)
        {
            // The lock is awaited before the try, so the finally only releases a lock this call
            // actually took. An exception while waiting never reaches the Release.
            await _ciceksepetiUpdateLock.WaitAsync();
            try
            {
                var csApi = new CiceksepetiApiClient(apiKey, magazaId);
                // WAL journal mode plus a 15000 ms busy timeout makes this connection wait up to
                // 15 seconds on a locked database instead of failing at once.
                string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
                // This store key is reused for the blacklist, critical stock and code mapping
                // lookups, so they all match on the same formatted value.
                string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

                // Kara listedeki ürün kodlarını belleğe al (her ürün sorgusunda DB'ye gitmek yerine)
                var yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The blacklist lives in its own database file. The set uses OrdinalIgnoreCase and
                // stores trimmed codes, so " ab1" in the table matches a product code "AB1".
                using (var klConn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
                {
                    await klConn.OpenAsync();
                    using (var klCmd = klConn.CreateCommand())
                    {
                        // The platform is a literal here. The supplier is passed untrimmed, while
                        // the critical stock lookup below receives a trimmed supplier.
                        klCmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = 'ÇiçekSepeti' AND magaza = @m AND tedarikci = @t";
                        klCmd.Parameters.AddWithValue("@m", magazaForDb);
                        klCmd.Parameters.AddWithValue("@t", tedarikci);
                        using (var klRdr = await klCmd.ExecuteReaderAsync())
                        {
                            while (await klRdr.ReadAsync())
                            {
                                var d = klRdr["urun_kodu"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(d)) yasakliKodlar.Add(d.Trim());
                            }
                        }
                    }
                }

                // Paging state: offset grows by 100 per pass, and hasMore turns false once a page
                // returns fewer than 100 rows.
                int offset = 0;
                bool hasMore = true;
                int toplam = 0;

                while (hasMore)
                {
                    var items = new List<JObject>();
                    // A fresh connection is opened for every page and disposed before any API
                    // call. The database is therefore not held open during the 3-second pauses.
                    using (var conn = new SQLiteConnection(connStr))
                    {
                        await conn.OpenAsync();
                    
                        // OFFSET ile sayfalama
                        int kritikStok = await GetKritikStokMagazaTedarikciAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci?.Trim() ?? string.Empty);
                        // ORDER BY rowid gives a fixed row order for LIMIT/OFFSET. For example,
                        // offset 200 returns rows 201 to 300 of that order.
                        string sql = @"
SELECT urun_kodu, stok
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
ORDER BY rowid
LIMIT 100 OFFSET " + offset.ToString();
                        using (var cmd = new SQLiteCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                            using (var rdr = await cmd.ExecuteReaderAsync())
                            {
                                // rowCount counts every row read, including rows later skipped for
                                // a blank code. A full page of 100 with some blanks still leads to
                                // the next page.
                                int rowCount = 0;
                                while (await rdr.ReadAsync())
                                {
                                    rowCount++;
                                    string urunKodu = rdr["urun_kodu"]?.ToString()?.Trim();
                                    if (string.IsNullOrWhiteSpace(urunKodu)) continue;

                                    int stok = 0;
                                    
                                    // Kara liste kontrolü — önce bak, sonra parse et
                                    if (yasakliKodlar.Contains(urunKodu))
                                    {
                                        stok = 0;
                                    }
                                    else
                                    {
                                        // On a failed parse TryParse leaves stok at 0. A value
                                        // like "12.5" or an empty cell therefore becomes 0.
                                        int.TryParse(rdr["stok"]?.ToString() ?? "0", out stok);
                                        if (stok < 0) stok = 0;
                                        // Critical stock rule, used only when the threshold is
                                        // above zero. With kritikStok 3, a stock of 3 is sent as 0
                                        // and a stock of 4 is sent as 4. With kritikStok 0, the
                                        // value passes through unchanged.
                                        if (kritikStok > 0 && stok <= kritikStok)
                                        {
                                            stok = 0;
                                        }
                                    }
                                    // Variants are read on the same open connection. When any
                                    // exist, the product's own stok value is never sent.
                                    List<(string OptionCode, int Stock, string PriceRaw)> variantlar = await GetVariantDetailsAsync(conn, tedarikci, urunKodu);

                                    if (variantlar != null && variantlar.Count > 0)
                                    {
                                        foreach ((string OptionCode, int Stock, string PriceRaw) v in variantlar)
                                        {
                                            // eksikseUret is false, so only existing code mappings
                                            // are used. A variant with no mapping is skipped
                                            // instead of getting a new code.
                                            string varyantPazarUrunKodu = await ResolveCiceksepetiProductCodeAsync(
                                                conn,
                                                magazaForDb,
                                                tedarikci,
                                                v.OptionCode,
                                                isVariant: true,
                                                eksikseUret: false);

                                            if (string.IsNullOrWhiteSpace(varyantPazarUrunKodu))
                                            {
                                                continue;
                                            }

                                            int varyantStok = v.Stock;
                                            // A variant is zeroed if either its own option code or
                                            // its parent product's code is blacklisted. Otherwise
                                            // the same negative and critical-stock rules as the
                                            // product apply.
                                            if (yasakliKodlar.Contains(v.OptionCode) || yasakliKodlar.Contains(urunKodu))
                                            {
                                                varyantStok = 0;
                                            }
                                            else
                                            {
                                                if (varyantStok < 0) varyantStok = 0;
                                                if (kritikStok > 0 && varyantStok <= kritikStok)
                                                {
                                                    varyantStok = 0;
                                                }
                                            }

                                            // Each stock item carries only stockCode and
                                            // stockQuantity.
                                            items.Add(new JObject {
                                                ["stockCode"]     = varyantPazarUrunKodu,
                                                ["stockQuantity"] = varyantStok
                                            });
                                        }
                                    }
                                    else
                                    {
                                        // No variants: the product code itself is resolved as a
                                        // non-variant. Without a mapping, nothing is added for
                                        // this row.
                                        string urunPazarUrunKodu = await ResolveCiceksepetiProductCodeAsync(
                                            conn,
                                            magazaForDb,
                                            tedarikci,
                                            urunKodu,
                                            isVariant: false,
                                            eksikseUret: false);

                                        if (!string.IsNullOrWhiteSpace(urunPazarUrunKodu))
                                        {
                                            items.Add(new JObject {
                                                ["stockCode"]     = urunPazarUrunKodu,
                                                ["stockQuantity"] = stok
                                            });
                                        }
                                    }
                                }
                                // A short page ends the loop after its items are sent. An exact
                                // multiple of 100 rows costs one extra, empty page.
                                if (rowCount < 100) hasMore = false;
                            }
                        }
                    } // SQLiteConnection Dispose burada otomatik kapanır
                
                    // Offset moves forward before the empty-items check, so the continue below
                    // reads the next page instead of repeating this one.
                    offset += 100;
                
                    // A page that yielded no items sends nothing. The loop still ends because
                    // hasMore was already updated above.
                    if (items.Count == 0)
                        continue;

                    // Items are split into chunks of CsFarkPaketBoyutu, and each chunk is copied
                    // into a JArray for the client call.
                    foreach (var chunk in SplitJObjectList(items, CsFarkPaketBoyutu))
                    {
                        var ciceksepetiChunk = new JArray();
                        foreach (var j in chunk)
                        {
                            ciceksepetiChunk.Add(j);
                        }
                        try
                        {
                            // The call runs with CancellationToken.None and cannot be cancelled. A
                            // chunk that throws is logged, is not retried and is not added to
                            // toplam, and the next chunk still goes out.
                            await csApi.StokFiyatGuncelleAsync(ciceksepetiChunk, System.Threading.CancellationToken.None);
                            toplam += chunk.Count;
                            richTextBox1.AppendTextSafe($"[CS-STOK] {magazaAdi}/{tedarikci} → {chunk.Count} kayıt gönderildi.\n");
                        }
                        catch (Exception ex)
                        {
                            richTextBox1.AppendTextSafe($"[CS-STOK][ERR] {ex.Message}\n");
                        }
                        // The 3000 ms pause follows every chunk, including failed ones and the
                        // last one.
                        await Task.Delay(3000);
                    }
                }
                // toplam counts only items in chunks whose API call returned without throwing.
                richTextBox1.AppendTextSafe($"[CS-STOK] Tamamlandı. Toplam gönderilen kayıt: {toplam}\n");
            }
            catch (Exception ex)
            {
                // Failures outside the per-chunk catch, such as database errors, end the whole
                // run. Only the message is logged.
                richTextBox1.AppendTextSafe($"[CS-STOK][ERR] {ex.Message}\n");
            }
            finally
            {
                _ciceksepetiUpdateLock.Release();
            }
        }
        /// <summary>
        /// Sends adjusted prices for one store and supplier, paging the same way as the stock
        /// method. A base price is turned into a sales price by the first rule kind that yields a
        /// value. Rows with no rule match, no mapping or a non-positive base price send nothing.
        /// </summary>
        private async Task ciceksepeti_manuel_fiyat_guncelleme(string magazaAdi, string magazaId, string tedarikci, string apiKey)
        {
            await _ciceksepetiUpdateLock.WaitAsync();
            try
            {
            var csApi = new CiceksepetiApiClient(apiKey, magazaId);
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
            int offset = 0;
            bool hasMore = true;
            int toplam = 0;
        
            while (hasMore)
            {
                var items = new List<JObject>();
                using (var conn = new SQLiteConnection(connStr))
                {
                    await conn.OpenAsync();
                    
                    // kategori_yolu is read alongside the price so the category rule can be looked
                    // up first.
                    string sql = @"
SELECT urun_kodu, fiyat, kategori_yolu
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
ORDER BY rowid
LIMIT 100 OFFSET " + offset.ToString();
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                        using (var rdr = await cmd.ExecuteReaderAsync())
                        {
                            int rowCount = 0;
                            while (await rdr.ReadAsync())
                            {
                                rowCount++;
                                string urunKodu = rdr["urun_kodu"]?.ToString()?.Trim();
                                if (string.IsNullOrWhiteSpace(urunKodu)) continue;

                                string kategoriYolu = rdr["kategori_yolu"]?.ToString()?.Trim() ?? "";
                                decimal fiyat = 0m;
                                // Parsing uses the invariant culture with NumberStyles.Any.
                                // "12.50" gives 12.50, while "12,50" treats the comma as a
                                // thousands separator and gives 1250. Unparsable text leaves fiyat
                                // at 0.
                                decimal.TryParse(
                                    rdr["fiyat"]?.ToString() ?? "0",
                                    System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out fiyat);

                                // The brand is looked up per product and shared by all its
                                // variants for the marka rule.
                                string urunMarka = await GetProductBrandFromUrunTablosuAsync(conn, tedarikci, urunKodu);

                                // Variant'lı ürünleri bul (option kodu + variant fiyat)
                                List<(string OptionCode, int Stock, string PriceRaw)> variantlar = await GetVariantDetailsAsync(conn, tedarikci, urunKodu);

                                if (variantlar != null && variantlar.Count > 0)
                                {
                                    foreach ((string OptionCode, int Stock, string PriceRaw) v in variantlar)
                                    {
                                        decimal vBase = 0m;
                                        decimal.TryParse(v.PriceRaw ?? "0", System.Globalization.NumberStyles.Any,
                                            System.Globalization.CultureInfo.InvariantCulture, out vBase);
                                        // Variant prices that are zero, negative or unparsable are
                                        // skipped before any rule lookup.
                                        if (vBase <= 0m) continue;

                                        // Fiyat kuralı önceliği: kategori → marka → Aralıklı → Sabit
                                        decimal? adj = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci,
                                            "kategori", kategoriYolu, vBase);
                                        // Each later rule kind is tried only while the previous
                                        // one returned null. The first non-null value is sent as
                                        // the price.
                                        if (!adj.HasValue) adj = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci,
                                            "marka", urunMarka, vBase);
                                        if (!adj.HasValue) adj = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci,
                                            "tip", "Aralıklı", vBase);
                                        if (!adj.HasValue) adj = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci,
                                            "tip", "Sabit", vBase);

                                        // When no rule kind yields a value, the variant gets no
                                        // item at all. The raw base price is never sent.
                                        if (adj.HasValue)
                                        {
                                            string varyantPazarUrunKodu = await ResolveCiceksepetiProductCodeAsync(
                                                conn,
                                                magazaForDb,
                                                tedarikci,
                                                v.OptionCode,
                                                isVariant: true,
                                                eksikseUret: false);

                                            if (string.IsNullOrWhiteSpace(varyantPazarUrunKodu))
                                            {
                                                continue;
                                            }

                                            items.Add(new JObject {
                                                ["stockCode"]  = varyantPazarUrunKodu,
                                                ["salesPrice"] = adj.Value
                                            });
                                        }
                                    }
                                    // Products with variants never fall through to the
                                    // product-level price, even when every variant was skipped.
                                    continue;
                                }

                                // A product without variants needs a positive base price before
                                // the rule lookups run.
                                if (fiyat <= 0m) continue;

                                decimal? urunAdj = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci,
                                    "kategori", kategoriYolu, fiyat);
                                if (!urunAdj.HasValue) urunAdj = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci,
                                    "marka", urunMarka, fiyat);
                                if (!urunAdj.HasValue) urunAdj = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci,
                                    "tip", "Aralıklı", fiyat);
                                if (!urunAdj.HasValue) urunAdj = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci,
                                    "tip", "Sabit", fiyat);

                                // The product-level item is built only when some rule matched and
                                // a marketplace code mapping exists.
                                if (urunAdj.HasValue)
                                {
                                    string urunPazarUrunKodu = await ResolveCiceksepetiProductCodeAsync(
                                        conn,
                                        magazaForDb,
                                        tedarikci,
                                        urunKodu,
                                        isVariant: false,
                                        eksikseUret: false);

                                    if (!string.IsNullOrWhiteSpace(urunPazarUrunKodu))
                                    {
                                        items.Add(new JObject {
                                            ["stockCode"]  = urunPazarUrunKodu,
                                            ["salesPrice"] = urunAdj.Value
                                        });
                                    }
                                }
                            }
                            if (rowCount < 100) hasMore = false;
                        }
                    }
                }
                
                // Same paging step as in the stock method: advance first, then skip empty pages.
                offset += 100;
                
                if (items.Count == 0)
                    continue;

                // Price chunks follow the same send, log and 3-second pause pattern, with
                // salesPrice in place of stockQuantity.
                foreach (var chunk in SplitJObjectList(items, CsFarkPaketBoyutu))
                {
                    var ciceksepetiChunk = new JArray();
                    foreach (var j in chunk)
                    {
                        ciceksepetiChunk.Add(j);
                    }
                    try
                    {
                        await csApi.StokFiyatGuncelleAsync(ciceksepetiChunk, System.Threading.CancellationToken.None);
                        toplam += chunk.Count;
                        richTextBox1.AppendTextSafe($"[CS-FIYAT] {magazaAdi}/{tedarikci} → {chunk.Count} kayıt gönderildi.\n");
                    }
                    catch (Exception ex)
                    {
                        richTextBox1.AppendTextSafe($"[CS-FIYAT][ERR] {ex.Message}\n");
                    }
                    await Task.Delay(3000);
                }
            }
            richTextBox1.AppendTextSafe($"[CS-FIYAT] Tamamlandı. Toplam gönderilen kayıt: {toplam}\n");
            }
            catch (Exception ex)
            {
                richTextBox1.AppendTextSafe($"[CS-FIYAT][ERR] {ex.Message}\n");
            }
            finally
            {
                _ciceksepetiUpdateLock.Release();
            }
        }
        /// <summary>
        /// Runs the full ÇiçekSepeti update for every store returned by the portal. A store missing
        /// its name, id or key, or having no linked suppliers, is logged and skipped. An error in
        /// one store is logged with a masked message, and the next store proceeds.
        /// </summary>
        private async Task CiceksepetiTamStokFiyatGuncellemeAsync()
        {
            JArray magazalar;
            try
            {
                // If the store list cannot be fetched, the whole run ends here and no store is
                // touched.
                magazalar = await FetchMagazalarAsync(
                    "https://portal.example/opencart_pazaryeri_entegrasyonu/ciceksepeti/ciceksepeti_aboneligi_bitmemis_magazalar.php",
                    GlobalSettings.Token);
            }
            catch (Exception ex)
            {
                richTextBox1.AppendTextSafe($"[ÇS][TAM][ERR] Mağaza listesi alınamadı: {ex.Message}\n");
                return;
            }

            if (magazalar == null || magazalar.Count == 0)
            {
                richTextBox1.AppendTextSafe("[ÇS][TAM] Aboneliği devam eden mağaza bulunamadı.\n");
                return;
            }

            foreach (var m in magazalar)
            {
                string magazaAdi = m["magaza_adi"]?.ToString();
                string magazaId = m["magaza_id"]?.ToString();
                string apiKey = m["api_key"]?.ToString();
                // All three fields must be non-blank. A store missing only its key is still
                // skipped, and its name and id are logged.
                if (string.IsNullOrWhiteSpace(magazaAdi) || string.IsNullOrWhiteSpace(magazaId) || string.IsNullOrWhiteSpace(apiKey))
                {
                    richTextBox1.AppendTextSafe($"[ÇS][TAM] Eksik mağaza bilgisi, atlandı: {magazaAdi} (ID={magazaId})\n");
                    continue;
                }

                // Suppliers are looked up with the same FormatMagazaForDb key used by the manual
                // methods.
                var bagliTedarikciler = await PlatformMagazaTedarikcileriAsync(
                    "ÇiçekSepeti",
                    FormatMagazaForDb(magazaAdi, magazaId));
                if (bagliTedarikciler.Count == 0)
                {
                    richTextBox1.AppendTextSafe($"[ÇS][TAM] {magazaAdi} → bağlı tedarikçi yok, atlandı.\n");
                    continue;
                }

                try
                {
                    // KarsilastirmaTuru.Hepsi is passed so the comparison updater covers every
                    // kind it supports for all linked suppliers in one call.
                    await CsMagazayiKarsilastirmaliGuncelleAsync(
                        magazaAdi, magazaId, apiKey, bagliTedarikciler, KarsilastirmaTuru.Hepsi);
                }
                catch (Exception ex)
                {
                    richTextBox1.AppendTextSafe($"[ÇS][TAM][ERR] {magazaAdi}: {GunlukMaskesi.Maskele(ex.Message)}\n");
                }
            }
        }

        // ─── TÜM PAZARYERLERİ TEK SEFERDE TAM GÜNCELLEMESİ ──────────────────────
        // Bir platform zaten çalışıyorsa o adım atlanır (çift çağrı engeli).
        private ToolStripMenuItem TumPazaryerleriTamMenuOgesi()
        {
            // The menu item is created once and cached. Later calls return the same instance, so
            // the Click handler is attached only once.
            if (_tumPazaryerleriTamOgesi != null)
                return _tumPazaryerleriTamOgesi;

            _tumPazaryerleriTamOgesi = new ToolStripMenuItem(TumPazaryerleriTamMetni)
            {
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(31, 116, 184),
                ToolTipText = "Bütün pazaryerlerindeki bütün mağazalarınızın stok ve fiyatlarını tek seferde günceller."
            };
            // The click handler awaits the combined launcher. Nothing else guards repeated clicks;
            // that is left to the per-platform flags.
            _tumPazaryerleriTamOgesi.Click += async (s, e) =>
            {
                await TumPazaryerleriTamBaslatAsync();
            };
            return _tumPazaryerleriTamOgesi;
        }

        /// <summary>
        /// Platformun TAM güncellemesini atomik biçimde çalıştırır: anahtar zaten
        /// varsa hiçbir şey yapmadan false döner (ikinci çağrı engeli); yoksa
        /// gorev() çalışır, bitince ne olursa olsun bayrak temizlenir. Tek ve
        /// kombine buton aynı bayrağı paylaştığı için aynı platform hiçbir zaman
        /// iki kez başlatılamaz.
        /// </summary>
        private async Task<bool> TamCalistirAsync(string anahtar, Func<Task> gorev)
        {
            // TryAdd on the concurrent dictionary is atomic, so when two callers race on the same
            // key only one gets true. The stored value 0 is unused, and only the key's presence
            // matters. An exception from gorev still reaches the caller, but only after the key is
            // removed.
            if (!_tamCalisanlar.TryAdd(anahtar, 0))
                return false;
            try
            {
                await gorev();
                return true;
            }
            finally
            {
                _tamCalisanlar.TryRemove(anahtar, out _);
            }
        }

        /// <summary>
        /// Shows a modal information dialog owned by this form, telling the user the named
        /// platform's full update is already running.
        /// </summary>
        private void TamZatenCalisiyorUyarisi(string ad)
        {
            MessageBox.Show(this,
                $"{ad} tam stok + fiyat güncellemesi zaten çalışıyor." + Environment.NewLine +
                "Bitince yeniden başlatabilirsiniz.",
                "Tam Stok + Fiyat Güncelleme",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // Platform başlatıcıları: bayrağı alır; çalışan bir çağrı varsa
        // yeni görev başlatılmaz (false).
        private Task<bool> N11TamBaslatAsync() =>
            TamCalistirAsync("N11", N11TamStokFiyatGuncellemeAsync);
        /// <summary>
        /// Stock and price use different keys, so a Pazarama stock run and a Pazarama price run can
        /// be active at the same time.
        /// </summary>
        private Task<bool> PazaramaStokTamBaslatAsync() =>
            TamCalistirAsync("Pazarama STOK", () => PazaramaTamGuncellemeAsync(true));
        private Task<bool> PazaramaFiyatTamBaslatAsync() =>
            TamCalistirAsync("Pazarama FİYAT", () => PazaramaTamGuncellemeAsync(false));

        // Pazarama STOK → FİYAT: sırayla.
        private async Task<bool> PazaramaStokSonraFiyatTamBaslatAsync()
        {
            // Stock runs first and price second. An exception from the stock run is logged with a
            // masked message and the price run is still attempted. Returns true if either one
            // started: stock already running (false) plus price started (true) gives true.
            bool stokBaslatildi = false;
            bool fiyatBaslatildi = false;
            try
            {
                stokBaslatildi = await PazaramaStokTamBaslatAsync();
                if (!stokBaslatildi)
                    TumPazaryerleriLog("Pazarama stok güncellemesi zaten çalışıyor; ikinci kez başlatılmadı, fiyata geçiliyor.");
            }
            catch (Exception ex)
            {
                TumPazaryerleriLog("Pazarama stok hatası: " + GunlukMaskesi.Maskele(ex.Message) + " — fiyata geçiliyor.");
            }
            // The price step sits outside the try, so its exceptions propagate to the caller.
            fiyatBaslatildi = await PazaramaFiyatTamBaslatAsync();
            if (!fiyatBaslatildi)
                TumPazaryerleriLog("Pazarama fiyat güncellemesi zaten çalışıyor; ikinci kez başlatılmadı.");
            return stokBaslatildi || fiyatBaslatildi;
        }
        private Task<bool> PttAvmTamBaslatAsync() =>
            TamCalistirAsync("PttAVM", PttAvmTamStokFiyatGuncellemeAsync);

        // İdefix / ÇiçekSepeti / Amazon / Trendruum: bütün mağazalar + bütün
        // tedarikçiler için TAM stok-fiyat güncellemesi.
        private Task<bool> IdefixTamBaslatAsync() =>
            TamCalistirAsync("İdefix", async () =>
            {
                // Task.Run with an async lambda unwraps the inner task, so the await waits for the
                // whole update before "Tamamlandı" is logged.
                richTextBox1.AppendTextSafe("\n[İDEFİX][TAM] Tüm mağaza ve tedarikçiler için stok-fiyat güncelleme başlatıldı...\n");
                await Task.Run(() => IdefixTamStokFiyatGuncellemeAsync());
                richTextBox1.AppendTextSafe("[İDEFİX][TAM] Tamamlandı.\n");
            });
        private Task<bool> CiceksepetiTamBaslatAsync() =>
            TamCalistirAsync("ÇiçekSepeti", async () =>
            {
                richTextBox1.AppendTextSafe("\n[ÇS][TAM] Tüm mağaza ve tedarikçiler için stok-fiyat güncelleme başlatıldı...\n");
                // CiceksepetiTamStokFiyatGuncellemeAsync catches its own fetch and per-store
                // errors. The completion line is therefore logged even after those failures.
                await Task.Run(() => CiceksepetiTamStokFiyatGuncellemeAsync());
                richTextBox1.AppendTextSafe("[ÇS][TAM] Tamamlandı.\n");
            });
        private Task<bool> AmazonTamBaslatAsync() =>
            TamCalistirAsync("Amazon", async () =>
            {
                richTextBox1.AppendTextSafe("\n[AMZ][TAM] Tüm mağaza ve tedarikçiler için stok-fiyat güncelleme başlatıldı...\n");
                // Same wrapping as the other platforms: the start and end lines are logged around
                // the Amazon run on the thread pool.
                await Task.Run(() => AmazonTamStokFiyatGuncellemeAsync());
                richTextBox1.AppendTextSafe("[AMZ][TAM] Tamamlandı.\n");
            });
        private Task<bool> TrendruumTamBaslatAsync() =>
            TamCalistirAsync("Trendruum", async () =>
            {
                richTextBox1.AppendTextSafe("\n[TRR][TAM] Tüm mağaza ve tedarikçiler için stok-fiyat güncelleme başlatıldı...\n");
                // The Trendruum run is wrapped the same way, under its own "Trendruum" key.
                await Task.Run(() => TrendruumTamStokFiyatGuncellemeAsync());
                richTextBox1.AppendTextSafe("[TRR][TAM] Tamamlandı.\n");
            });

        /// <summary>
        /// Adds a fixed prefix and a trailing newline so combined-run messages stand apart in the
        /// log box.
        /// </summary>
        private void TumPazaryerleriLog(string metin)
        {
            richTextBox1.AppendTextSafe("[TÜM PAZARYERLERİ] " + metin + "\n");
        }

        /// <summary>
        /// Whole units are truncated, not rounded. 45.9 s gives "45 sn", 5 min 30 s gives "5 dk",
        /// and 2 h 5 min gives "2 sa 5 dk", where the minutes part is sure.Minutes, the remainder
        /// within the hour.
        /// </summary>
        private static string TumPazaryerleriSure(TimeSpan sure)
        {
            if (sure.TotalMinutes < 1)
                return ((int)sure.TotalSeconds).ToString() + " sn";
            if (sure.TotalHours < 1)
                return ((int)sure.TotalMinutes).ToString() + " dk";
            return ((int)sure.TotalHours).ToString() + " sa " + sure.Minutes.ToString() + " dk";
        }

    }
}
