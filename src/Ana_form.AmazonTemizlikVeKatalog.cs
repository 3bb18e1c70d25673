/*
 * Removes this store's Amazon offers for one supplier without deleting catalog products, and
 * resolves local product and variant codes into the SKUs sent to Amazon. The removal reads every
 * code for the supplier from opencartdb.sqlite and turns each into an SKU using the store's
 * code-change settings. Only SKUs found in the store's registered set get a Listings delete, with
 * a fixed delay between requests. Catalog matching looks first in the katalog_eslesme cache, then
 * searches by barcode or keywords, checks each candidate, and writes the verdict back to the
 * cache. Small static helpers build the JSON attribute blocks for an offer-only listing body.
 */
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static Opencart_Pazaryeri_Entegrasyonu.Ana_form;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        // ──────────────────────────────────────────────────────────────────
        // AMAZON TEDARİKÇİ BAZLI TEMİZLİK (ürünleri silmeden mağazadaki teklifleri kaldırır)
        // Tedarikçinin ürün kartındaki TÜM kodlar sırayla taranır; kod ayarlarıyla
        // çözülen SKU bu mağazada kayıtlıysa Listings DELETE atılır. 404 "zaten yok"
        // sayılır. Yalnız bu mağazaya ait teklif kaldırılır; kataloğun ortak kartı
        // ve başka satıcıların satışı etkilenmez (ürün silinmez).
        // ──────────────────────────────────────────────────────────────────
        private async Task AmazonTedarikciTumunuSilAsync(string magazaAdi, string magazaId, string tedarikci)
        {
            // Returns silently, with no message, when the store id or supplier is blank; a blank
            // store name alone does not stop the run.
            if (string.IsNullOrWhiteSpace(magazaId) || string.IsNullOrWhiteSpace(tedarikci)) return;
            // Used when resolving codes, because the code-change settings and new-code tables
            // store the store in this formatted form. The local listing_tipleri cleanup further
            // down uses the raw magazaId instead.
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

            // 1) Tedarikçinin ürün kartındaki TÜM kodlar (ürün kodu + varyant barkodları) —
            //    varyantlar dahil; gönderimle simetrik biçimde ürün_kodu + varyant_barkod
            var kodlar = new List<(string kod, bool varyant)>();
            // The reads run on the thread pool so the UI stays responsive. kodlar is filled inside
            // the lambda and read only after the await completes.
            await Task.Run(() =>
            {
                using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    conn.Open();
                    // Product codes are collected first with varyant=false, then variant barcodes
                    // with varyant=true. That flag later picks the main-product or variant branch
                    // of the code resolver.
                    using (var cmd = new SQLiteCommand("SELECT urun_kodu FROM urun_tablosu WHERE kaynak_adi=@t;", conn))
                    {
                        cmd.Parameters.AddWithValue("@t", tedarikci);
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                            {
                                // Null or blank values are dropped after trimming, so a supplier
                                // whose rows all have empty codes ends at the "no products"
                                // message below.
                                var c = rdr["urun_kodu"]?.ToString()?.Trim();
                                if (!string.IsNullOrWhiteSpace(c)) kodlar.Add((c, false));
                            }
                    }
                    using (var cmd = new SQLiteCommand("SELECT varyant_barkod FROM urun_varyantlari WHERE kaynak_adi=@t;", conn))
                    {
                        cmd.Parameters.AddWithValue("@t", tedarikci);
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                            {
                                var c = rdr["varyant_barkod"]?.ToString()?.Trim();
                                if (!string.IsNullOrWhiteSpace(c)) kodlar.Add((c, true));
                            }
                    }
                }
            });
            // An empty list here means neither table has a usable code for this supplier.
            if (kodlar.Count == 0)
            {
                MessageBox.Show($"'{tedarikci}' için yerel veritabanında ürün bulunamadı.", "Temizlik", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The set of SKUs registered for this store. It is looked up by key below and is never
            // changed during the run.
            var kayitliSkular = await AmazonKayitliSkulariGetirAsync(magazaId);
            if (kayitliSkular.Count == 0)
            {
                MessageBox.Show("Bu mağazaya ürün bazlı eşleştirmeyle gönderilmiş ürün yok; silinecek bir şey bulunmuyor.", "Temizlik", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The confirmation defaults to No (Button2), and anything but Yes cancels. The time
            // estimate uses the smaller of the code count and the registered-SKU count, because
            // requests go only to registered SKUs. For example, 1,000 such SKUs with a 450 ms
            // delay give 1,000 × 600 / 60000 = 10 minutes.
            if (MessageBox.Show(
                $"MAĞAZA: {magazaAdi} (ID={magazaId})\nTEDARİKÇİ: {tedarikci}\n\nTedarikçinin {kodlar.Count:N0} kodu taranacak; yalnız bu mağazaya\nürün bazlı eşleştirmeyle GÖNDERİLMİŞ kayıtlı SKU'lara silme isteği atılacak\n(mağazada kayıtlı toplam SKU: {kayitliSkular.Count:N0} — ön/arka/rastgele kod\nayarları gönderimle birebir aynı uygulanır).\n\n• Amazon'daki ortak katalog kartlarına dokunulmaz; yalnız bu mağazadaki\n  fiyat/stok teklifleriniz kaldırılır.\n• Tahmini süre: en fazla ~{Math.Ceiling(Math.Min(kodlar.Count, kayitliSkular.Count) * (AmazonIstekArasiMs + 150) / 60000.0)} dakika.\n\nDevam edilsin mi?",
                "Amazon Tedarikçi Temizliği", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            UIThreadHelper.AppendTextSafe(richTextBox1,
                $"\n[AMZ-SIL] {magazaAdi}/{tedarikci} → {kodlar.Count:N0} kod taranacak; silme isteği YALNIZ gönderilmiş kayıtlı SKU'lara atılır (mağazada kayıtlı: {kayitliSkular.Count:N0})...\n");
            // These counters are written inside the Task.Run lambda below and read after it
            // completes for the summary.
            int silinen = 0, hatali = 0, taranan = 0;

            await Task.Run(async () =>
            {
                string token;
                AmazonApiClient api;
                try
                {
                    // The first token is requested with false. The refresh callback given to the
                    // client requests one with true, using a captured copy of the store id.
                    token = await AmazonMagazaManager.AccessTokenAlAsync(_amazonEngineHttp, magazaId, false);
                    var midForToken = magazaId;
                    api = new AmazonApiClient(token, magazaId,
                        _ => AmazonMagazaManager.AccessTokenAlAsync(_amazonEngineHttp, midForToken, true));
                }
                catch (Exception ex)
                {
                    // If no token can be obtained, the whole loop is skipped. The counters stay at
                    // zero, and the summary and completion box below still appear.
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[AMZ-SIL] Token alınamadı: " + ex.Message + "\n");
                    return;
                }

                // One connection to opencartdb.sqlite is shared by every code resolution in the
                // loop, since the resolver reads settings through it.
                using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    conn.Open();
                    // kayitliSkular is only read here, never shrunk. A code that appears twice
                    // resolves to the same SKU, so it is sent a second time.
                    foreach (var (kod, varyant) in kodlar)
                    {
                        taranan++;
                        // Progress is logged every 5000 scanned codes, whether or not a
                        // request was sent.
                        if (taranan % 5000 == 0)
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"[AMZ-SIL] Tarama: {taranan:N0}/{kodlar.Count:N0} kod | silme isteği atılan: {silinen + hatali}\n");

                        string sku;
                        // If resolution throws, the trimmed raw code is used as the SKU,
                        // unchanged.
                        try { sku = await ResolveAmazonProductCodeAsync(conn, magazaForDb, tedarikci, kod, varyant); }
                        catch { sku = kod; }
                        // Codes that resolve to nothing, or to an SKU not registered for this
                        // store, get no request and no delay.
                        if (string.IsNullOrWhiteSpace(sku) || !kayitliSkular.ContainsKey(sku)) continue;

                        // Kayıtlı SKU → silme isteği AT (bu mağazadaki teklifi kaldır).
                        // 404 (zaten yok) → sayaç + kayıt temizliğine devam.
                        bool kayitTemizle = false;
                        // A successful delete counts as removed and marks the local record for
                        // cleanup.
                        try { await api.ListingSilAsync(sku, CancellationToken.None); silinen++; kayitTemizle = true; }
                        catch (Exception ex)
                        {
                            // A failure is treated as "already gone" only when its message text
                            // contains "404". Any other error counts as failed, is logged
                            // shortened to 150 characters, and leaves the local record in place.
                            if (ex.Message.Contains("404")) { silinen++; kayitTemizle = true; }
                            else { hatali++; UIThreadHelper.AppendTextSafe(richTextBox1, $"[AMZ-SIL][ERR] {sku} → {KisaMetin(ex.Message, 150)}\n"); }
                        }
                        // The local listing_tipleri row is removed in the separate local Amazon
                        // database, keyed by the raw store id. Any error there is ignored, so a
                        // local failure never stops the loop.
                        if (kayitTemizle)
                            try { using (var del = new SQLiteConnection(AmazonYerelDb.Baglanti()))
                            { del.Open();
                              using (var d2 = new SQLiteCommand("DELETE FROM listing_tipleri WHERE magaza=@m AND sku=@s;", del)) { d2.Parameters.AddWithValue("@m", magazaId); d2.Parameters.AddWithValue("@s", sku); d2.ExecuteNonQuery(); } } }
                            catch { }
                        // Only reached after a request, so the sum is at least 1. Progress is
                        // logged on every 100th request, counting both deleted and failed ones.
                        if ((silinen + hatali) % 100 == 0)
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"[AMZ-SIL] Silinen: {silinen + hatali}/{kayitliSkular.Count:N0} kayıtlı SKU\n");
                        await Task.Delay(AmazonIstekArasiMs); // yalnız kayıtlı SKU'ya istek atıldığı için gecikme de yalnız gerçek istekte
                    }
                }
            });

            // The deleted count includes 404 responses, so it is "deleted or already gone".
            UIThreadHelper.AppendTextSafe(richTextBox1, $"[AMZ-SIL] {magazaAdi}/{tedarikci} bitti. Silinen/zaten yok: {silinen} | Hatalı: {hatali}\n");
            MessageBox.Show($"Tedarikçi temizliği tamamlandı.\n\nSilinen / zaten yok: {silinen}\nHatalı: {hatali}", "Amazon Temizlik", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ──────────────────────────────────────────────────────────────────
        // AMAZON : Kod Degistir ayarini DB'den oku
        // ──────────────────────────────────────────────────────────────────
        private async Task<KodDegistirAyar> GetAmazonKodDegistirAyarAsync(SQLiteConnection conn, string magazaForDb, string tedarikci)
        {
            // Magaza kolonu DB'de tam satir halini tutuyor; bu yuzden
            // tam satir parametre olarak gonderilir.
            using (var cmd = new SQLiteCommand(@"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform = 'Amazon'
  AND magaza   = @magaza
  AND tedarikci= @tedarikci
LIMIT 1;", conn))
            {
                // The store parameter must be the formatted store string; a raw id would match no
                // row.
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                // Only the first matching row is used. NULL columns become empty strings because
                // DBNull.ToString() returns "".
                using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    if (await rdr.ReadAsync())
                    {
                        return new KodDegistirAyar
                        {
                            OnKod = rdr["on_kod"]?.ToString() ?? "",
                            ArkaKod = rdr["arka_kod"]?.ToString() ?? "",
                            RastgeleBarkodTipi = rdr["rastgele_barkod_tipi"]?.ToString() ?? "",
                            VaryantBarkodDegistir = rdr["varyant_barkod_degistir"]?.ToString() ?? ""
                        };
                    }
                }
            }
            // A null result means no settings row exists for this platform, store and supplier
            // pair. The resolver then sends the code as is.
            return null;
        }

        // ──────────────────────────────────────────────────────────────────
        // AMAZON : Kod Degistir panelindeki Rastgele=Evet senaryosunda
        // Amazon yerel veritabanindaki yeni_urun_kodlari tablosundan
        // Yeni Ürün Kodu degerini getirir; hata olursa null doner.
        // ──────────────────────────────────────────────────────────────────
        private async Task<string> GetAmazonYeniUrunKoduAsync(string magazaForDb, string urunKodu, string tedarikci)
        {
            // Any failure returns null, including database preparation, opening or the query
            // itself. Callers therefore cannot tell "no row" from "error".
            string connStr = AmazonYerelDb.Baglanti();
            try
            {
                await AmazonYerelDb.EnsureDatabaseAsync();
                using (var amzConn = new SQLiteConnection(connStr))
                {
                    await amzConn.OpenAsync();
                    using (var cmd = new SQLiteCommand(@"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform = 'Amazon'
  AND magaza = @magaza
  AND urun_kodu = @urunKodu
  AND tedarikci = @tedarikci
LIMIT 1;", amzConn))
                    {
                        cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                        // Only the product code is trimmed and null-safe. The store and supplier
                        // values are matched exactly as passed.
                        cmd.Parameters.AddWithValue("@urunKodu", (urunKodu ?? "").Trim());
                        cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                        // ExecuteScalar returns null when no row matches, so a missing mapping
                        // also yields null.
                        return (await cmd.ExecuteScalarAsync())?.ToString();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a local code into the SKU sent to Amazon. A blank code gives "". Without a
        /// settings row, the trimmed code goes through TruncateCode as is. When eksikseUret is true
        /// and no stored new code exists, RastgeleBarkodServisi generates one; the cleanup path
        /// leaves it false and only looks codes up.
        /// </summary>
        private async Task<string> ResolveAmazonProductCodeAsync(SQLiteConnection conn, string magazaForDb, string tedarikci, string originalCode, bool isVariant, bool eksikseUret = false)
        {
            if (string.IsNullOrWhiteSpace(originalCode)) return "";
            string code = originalCode.Trim();

            var cfg = await GetAmazonKodDegistirAyarAsync(conn, magazaForDb, tedarikci);
            if (cfg == null)
                return TruncateCode(code); // settings yoksa kodu oldugu gibi gonder

            // A setting counts as set when it is non-blank. A random-code type takes priority over
            // the prefix and suffix in both branches.
            bool rastgeleVar = !string.IsNullOrWhiteSpace(cfg.RastgeleBarkodTipi);
            bool onKodVar = !string.IsNullOrWhiteSpace(cfg.OnKod);
            bool arkaKodVar = !string.IsNullOrWhiteSpace(cfg.ArkaKod);

            if (!isVariant)
            {
                // Ana urun kodu: Rastgele=Evet -> yeni urun kodu (yeni_urun_kodlari'ndan; istenirse eksikse uretilir), aksi -> on/arka ek
                if (rastgeleVar)
                {
                    // If no stored new code exists and none is generated, the original trimmed
                    // code is kept.
                    string yeni = await GetAmazonYeniUrunKoduAsync(magazaForDb, code, tedarikci);
                    if (eksikseUret && string.IsNullOrWhiteSpace(yeni))
                        yeni = RastgeleBarkodServisi.EksikseUret("Amazon", magazaForDb, tedarikci, code, false);
                    if (!string.IsNullOrWhiteSpace(yeni)) code = yeni.Trim();
                }
                else if (onKodVar || arkaKodVar)
                {
                    // Worked example: prefix "AB", suffix "-X" and code "123" give "AB123-X"
                    // before TruncateCode.
                    code = (onKodVar ? cfg.OnKod : "") + code + (arkaKodVar ? cfg.ArkaKod : "");
                }
                return TruncateCode(code);
            }

            // Varyant barkodu: VaryantBarkodDegistir evet ise
            bool varyantDegistir = !string.IsNullOrWhiteSpace(cfg.VaryantBarkodDegistir) &&
                                   cfg.VaryantBarkodDegistir.ToLowerInvariant() == "evet";
            if (!varyantDegistir)
                return TruncateCode(code);

            // With no random-code type and no prefix or suffix, neither branch applies and the
            // barcode is returned as is.
            if (!rastgeleVar && (onKodVar || arkaKodVar))
            {
                code = (onKodVar ? cfg.OnKod : "") + code + (arkaKodVar ? cfg.ArkaKod : "");
                return TruncateCode(code);
            }
            if (rastgeleVar)
            {
                string yeni = await GetAmazonYeniUrunKoduAsync(magazaForDb, code, tedarikci);
                if (eksikseUret && string.IsNullOrWhiteSpace(yeni))
                    yeni = RastgeleBarkodServisi.EksikseUret("Amazon", magazaForDb, tedarikci, code, true);
                if (!string.IsNullOrWhiteSpace(yeni)) code = yeni.Trim();
            }

            return TruncateCode(code);
        }

        // ──────────────────────────────────────────────────────────────────
        // AMAZON : Önbellekteki katalog kararını okur; kayıt yoksa null döner.
        // ──────────────────────────────────────────────────────────────────
        private async Task<AmazonKatalogKarar> AmazonKatalogKararOkuAsync(
            string tedarikci, string urunKodu)
        {
            // Reads the same cached row the matcher below checks first, keyed by supplier and
            // trimmed product code, without calling the API. A NULL score reads as 0.
            await AmazonYerelDb.EnsureDatabaseAsync();
            using (var conn = new SQLiteConnection(AmazonYerelDb.Baglanti()))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(@"
SELECT asin, product_type, durum, skor, kart_adi, sebep
FROM katalog_eslesme
WHERE tedarikci = @t AND urun_kodu = @u
LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    cmd.Parameters.AddWithValue("@u", (urunKodu ?? "").Trim());
                    using (var rdr = await cmd.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync())
                            return new AmazonKatalogKarar
                            {
                                Durum = rdr["durum"]?.ToString() ?? "bulunamadi",
                                Asin = rdr["asin"]?.ToString(),
                                ProductType = rdr["product_type"]?.ToString(),
                                KartAdi = rdr["kart_adi"]?.ToString(),
                                Skor = rdr["skor"] == DBNull.Value ? 0 : Convert.ToDouble(rdr["skor"]),
                                Sebep = rdr["sebep"]?.ToString()
                            };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Wraps one value in the single-element array Amazon listing attributes use, tagged with
        /// the fixed marketplace_id. JToken.FromObject serializes strings, numbers and booleans.
        /// </summary>
        private static JArray AmazonTekDeger(object deger)
        {
            return new JArray(new JObject
            {
                ["value"] = JToken.FromObject(deger),
                ["marketplace_id"] = "A33AVAJ2PDY3EV"
            });
        }

        /// <summary>
        /// Same shape as the single-value wrapper, plus language_tag tr_TR for text attributes. A
        /// null text becomes "".
        /// </summary>
        private static JArray AmazonMetinDeger(string deger)
        {
            return new JArray(new JObject
            {
                ["value"] = deger ?? "",
                ["language_tag"] = "tr_TR",
                ["marketplace_id"] = "A33AVAJ2PDY3EV"
            });
        }

        /// <summary>
        /// Builds the price and stock attributes: one TRY purchasable offer whose schedule holds
        /// the price as value_with_tax, and a DEFAULT fulfillment channel with the given quantity.
        /// </summary>
        private static JObject AmazonFiyatStokAttr(decimal fiyat, int stok)
        {
            return new JObject
            {
                ["purchasable_offer"] = new JArray(new JObject
                {
                    ["marketplace_id"] = "A33AVAJ2PDY3EV",
                    ["currency"] = "TRY",
                    ["our_price"] = new JArray(new JObject
                    {
                        ["schedule"] = new JArray(new JObject { ["value_with_tax"] = fiyat })
                    })
                }),
                ["fulfillment_availability"] = new JArray(new JObject
                {
                    ["fulfillment_channel_code"] = "DEFAULT",
                    ["quantity"] = stok
                })
            };
        }

        /// <summary>
        /// Builds an offer-only listing body. The price and stock attributes are combined with the
        /// matched ASIN as merchant_suggested_asin and a new_new condition, so the offer attaches
        /// to an existing catalog item. A blank product type falls back to "PRODUCT".
        /// </summary>
        private static JObject AmazonTeklifGovdesi(
            string asin,
            string productType,
            decimal fiyat,
            int stok)
        {
            var attrs = AmazonFiyatStokAttr(fiyat, stok);
            attrs["merchant_suggested_asin"] = AmazonTekDeger(asin);
            attrs["condition_type"] = AmazonTekDeger("new_new");

            return new JObject
            {
                ["productType"] = string.IsNullOrWhiteSpace(productType) ? "PRODUCT" : productType,
                ["requirements"] = "LISTING_OFFER_ONLY",
                ["attributes"] = attrs
            };
        }

        /// <summary>
        /// Returns a cached verdict when one exists. Otherwise it gathers candidates, checks each
        /// one, and stores the result, so every product reaches the API at most once.
        /// </summary>
        private async Task<AmazonKatalogKarar> AmazonKatalogKararVerAsync(
            AmazonApiClient api,
            string tedarikci, string urunKodu, string barkod,
            string urunAdi, string urunMarka, string beklenenTipAdi)
        {
            await AmazonYerelDb.EnsureDatabaseAsync();

            // Önbellek: kayıt varsa API'ye hiç gitme
            using (var conn = new SQLiteConnection(AmazonYerelDb.Baglanti()))
            {
                // Any cached row ends the method, including "bulunamadi" rows. Such a product is
                // not searched again while its row exists.
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(@"
SELECT asin, product_type, durum, skor, kart_adi, sebep
FROM katalog_eslesme
WHERE tedarikci = @t AND urun_kodu = @u
LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    cmd.Parameters.AddWithValue("@u", (urunKodu ?? "").Trim());
                    using (var rdr = await cmd.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync())
                            return new AmazonKatalogKarar
                            {
                                Durum = rdr["durum"]?.ToString() ?? "bulunamadi",
                                Asin = rdr["asin"]?.ToString(),
                                ProductType = rdr["product_type"]?.ToString(),
                                KartAdi = rdr["kart_adi"]?.ToString(),
                                Skor = rdr["skor"] == DBNull.Value ? 0 : Convert.ToDouble(rdr["skor"]),
                                Sebep = rdr["sebep"]?.ToString()
                            };
                    }
                }
            }

            // Aday havuzu: önce barkod, bulunamazsa kelime araması
            var adaylar = new List<JToken>();
            string temizBarkod = (barkod ?? "").Trim();
            // Barcode search runs only when the trimmed barcode has 8 or more characters. GtinTipi
            // picks the identifier type from that barcode.
            if (temizBarkod.Length >= 8)
            {
                try
                {
                    var b = await api.KatalogBarkodlaAraAsync(AmazonKatalogDogrulayici.GtinTipi(temizBarkod), temizBarkod, CancellationToken.None);
                    var items = b?["items"] as JArray;
                    if (items != null) foreach (var it in items) adaylar.Add(it);
                }
                catch { }
                await Task.Delay(AmazonIstekArasiMs);
            }
            // Keyword search is a fallback used only when the barcode gave no candidates and a
            // product name exists.
            if (adaylar.Count == 0 && !string.IsNullOrWhiteSpace(urunAdi))
            {
                // Marka varsa sorguya eklenir
                string sorgu = urunAdi;
                if (!string.IsNullOrWhiteSpace(urunMarka)) sorgu = urunAdi + " " + urunMarka.Trim();
                try
                {
                    var k = await api.KatalogKelimeyleAraAsync(sorgu, CancellationToken.None);
                    var items = k?["items"] as JArray;
                    if (items != null) foreach (var it in items) adaylar.Add(it);
                }
                catch { }
                await Task.Delay(AmazonIstekArasiMs);
            }

            // The starting reason tells apart "no candidates at all" from "candidates found but
            // none accepted".
            var karar = new AmazonKatalogKarar { Durum = "bulunamadi", Sebep = adaylar.Count == 0 ? "katalogda aday yok" : "hicbir aday kapidan gecemedi" };
            bool kararsizGorlndu = false;
            double enIyiSkor = 0;
            string kararsizSebep = null;

            foreach (var aday in adaylar)
            {
                string asin = aday?["asin"]?.ToString();
                string kartAdi = aday?.SelectToken("summaries[0].itemName")?.ToString() ?? "";
                string kartTipi = aday?.SelectToken("productTypes[0].productType")?.ToString() ?? "";
                // Candidates without an ASIN are skipped before validation.
                if (string.IsNullOrWhiteSpace(asin)) continue;

                var d = await AmazonKatalogDogrulayici.DogrulaAsync(urunAdi, beklenenTipAdi, kartAdi, kartTipi, true, CancellationToken.None);
                // The first candidate judged "kabul" wins and ends the loop. Verdicts other than
                // "kabul" and "kararsiz" are ignored.
                if (d.Karar == "kabul")
                {
                    karar = new AmazonKatalogKarar { Durum = "eslesti", Asin = asin, ProductType = kartTipi, KartAdi = kartAdi, Skor = d.Skor, Sebep = d.Sebep };
                    break; // ilk kabul edilen aday yeter
                }
                if (d.Karar == "kararsiz")
                {
                    kararsizGorlndu = true;
                    // Only a strictly higher score replaces the stored reason, so among tied
                    // scores the first one is kept. A "kararsiz" score of 0 never beats the
                    // starting 0; the verdict then falls back to the "gri bolge" reason.
                    if (d.Skor > enIyiSkor) { enIyiSkor = d.Skor; kararsizSebep = d.Sebep + " (aday: " + kartAdi + " / " + asin + ")"; }
                }
            }

            // An undecided result replaces "bulunamadi" only when nothing was accepted. It carries
            // no ASIN, only the best undecided score and reason.
            if (karar.Durum != "eslesti" && kararsizGorlndu)
                karar = new AmazonKatalogKarar { Durum = "kararsiz", Skor = enIyiSkor, Sebep = kararsizSebep ?? "gri bolge" };

            // Önbelleğe yaz (bulunamadi da yazılır ki her seferinde yeniden API'ye gidilmesin)
            using (var conn = new SQLiteConnection(AmazonYerelDb.Baglanti()))
            {
                await conn.OpenAsync();
                // The upsert relies on a unique key over (tedarikci, urun_kodu) and overwrites
                // every other column on conflict. Missing ASIN, type, card name or reason values
                // are stored as NULL.
                using (var cmd = new SQLiteCommand(@"
INSERT INTO katalog_eslesme (tedarikci, urun_kodu, barkod, asin, product_type, durum, skor, kart_adi, sebep, tarih)
VALUES (@t, @u, @b, @a, @p, @d, @s, @k, @se, @ta)
ON CONFLICT(tedarikci, urun_kodu) DO UPDATE SET
    barkod=@b, asin=@a, product_type=@p, durum=@d, skor=@s, kart_adi=@k, sebep=@se, tarih=@ta;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    cmd.Parameters.AddWithValue("@u", (urunKodu ?? "").Trim());
                    cmd.Parameters.AddWithValue("@b", temizBarkod);
                    cmd.Parameters.AddWithValue("@a", (object)karar.Asin ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@p", (object)karar.ProductType ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@d", karar.Durum);
                    cmd.Parameters.AddWithValue("@s", karar.Skor);
                    cmd.Parameters.AddWithValue("@k", (object)karar.KartAdi ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@se", (object)karar.Sebep ?? DBNull.Value);
                    // The timestamp is local time in a fixed sortable text format.
                    cmd.Parameters.AddWithValue("@ta", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            return karar;
        }
    }
}
