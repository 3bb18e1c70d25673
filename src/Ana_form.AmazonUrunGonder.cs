/*
 * Builds and sends Amazon listings from locally stored supplier products, and gives the process
 * panel thin entry points to open Amazon screens, log, send, update stock and price, and clean up.
 * AmazonPartiKurAsync reads catalog decisions from the AmazonYerelDb database and joins them with
 * product and variant rows in opencartdb.sqlite. SendAmazonProductsForTedarikciAsync passes that
 * batch to AmazonGonderimYardimcisi.PartiGonderAsync together with a store context holding a
 * token-refreshing API client. AmazonYeniKartGovdesi assembles the JSON body for a new catalog
 * card, and AmazonAttributesUygula merges extra attributes into it without overwriting keys
 * already set. The listing_tipleri table records sent SKUs per store, and
 * AmazonGonderilenleriSilAsync deletes a row only after the offer's removal succeeds or returns
 * 404.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Merges attribute sources into attrs. A key that is already present is never overwritten,
        /// so whichever call runs first wins for a shared attribute id.
        /// </summary>
        private static void AmazonAttributesUygula(JObject attrs, IEnumerable<object> kaynaklar)
        {
            if (attrs == null || kaynaklar == null) return;
            // Each source is read dynamically. A source lacking one of the three members throws on
            // access, which the try blocks turn into null, so mixed object shapes are tolerated.
            foreach (dynamic kaynak in kaynaklar)
            {
                if (kaynak == null) continue;
                string attributeId = null, attributeValueId = null, deger = null;
                try { attributeId = (string)kaynak.attributeId; } catch { attributeId = null; }
                try { attributeValueId = (string)kaynak.attributeValueId; } catch { attributeValueId = null; }
                try { deger = (string)kaynak.customAttributeValue; } catch { deger = null; }
                // Sources without an attribute id are skipped. Ids are trimmed before the
                // existence check, so " color" and "color" count as the same key.
                if (string.IsNullOrWhiteSpace(attributeId)) continue;
                attributeId = attributeId.Trim();
                if (attrs[attributeId] != null) continue;
                // A value id takes priority over free text. If both are blank, the attribute is
                // left unset rather than written empty.
                if (!string.IsNullOrWhiteSpace(attributeValueId))
                    attrs[attributeId] = AmazonTekDeger(attributeValueId.Trim());
                else if (!string.IsNullOrWhiteSpace(deger))
                    attrs[attributeId] = AmazonMetinDeger(deger.Trim());
            }
        }
        /// <summary>
        /// Returns an object of the form { productType, attributes } for a new card. Price and
        /// stock attributes come first, then fixed fields, identifiers and images, and finally
        /// variant and category attributes, which only fill keys not already set.
        /// </summary>
        internal static JObject AmazonYeniKartGovdesi(string productType, string urunAdi, string marka,
            string aciklama, string barkod, List<string> gorseller, decimal fiyat, int stok,
            IEnumerable<object> varyantOzellikleri, IEnumerable<object> kategoriOzellikleri)
        {
            JObject attrs = AmazonFiyatStokAttr(fiyat, stok);
            attrs["condition_type"] = AmazonTekDeger("new_new");
            attrs["item_name"] = AmazonMetinDeger(urunAdi);
            // A blank brand falls back to the literal "Genel", and a blank description falls back
            // to the product name, so neither field is sent empty.
            attrs["brand"] = AmazonMetinDeger(string.IsNullOrWhiteSpace(marka) ? "Genel" : marka.Trim());
            attrs["product_description"] = AmazonMetinDeger(string.IsNullOrWhiteSpace(aciklama) ? urunAdi : aciklama);
            string bar = (barkod ?? "").Trim();
            // A barcode that passes the GTIN check is sent as an external identifier typed by
            // AmazonKatalogDogrulayici.GtinTipi. Otherwise the product is declared exempt from
            // needing an identifier.
            if (AmazonKatalogDogrulayici.GecerliGtinMi(bar))
            {
                string gtinTipi = AmazonKatalogDogrulayici.GtinTipi(bar).ToLowerInvariant();
                attrs["externally_assigned_product_identifier"] = new JArray(
                    new JObject { ["type"] = gtinTipi, ["value"] = bar, ["marketplace_id"] = "A33AVAJ2PDY3EV" });
            }
            else
            {
                attrs["supplier_declared_has_product_identifier_exemption"] = AmazonTekDeger(true);
            }
            // The first image becomes the main image, and at most eight more become numbered extra
            // locators.
            if (gorseller != null && gorseller.Count > 0)
            {
                attrs["main_product_image_locator"] = new JArray(
                    new JObject { ["media_location"] = gorseller[0], ["marketplace_id"] = "A33AVAJ2PDY3EV" });
                // Example: 12 images give limit = min(11, 8) = 8, filling
                // other_product_image_locator_1..8 from gorseller[1..8]. A single image gives
                // limit 0, so the loop does not run.
                int limit = Math.Min(gorseller.Count - 1, 8);
                for (int i = 1; i <= limit; i++)
                {
                    attrs["other_product_image_locator_" + i] = new JArray(
                        new JObject { ["media_location"] = gorseller[i], ["marketplace_id"] = "A33AVAJ2PDY3EV" });
                }
            }
            // Variant attributes are applied before category attributes, so on a shared id the
            // variant value is kept.
            AmazonAttributesUygula(attrs, varyantOzellikleri);
            AmazonAttributesUygula(attrs, kategoriOzellikleri);
            return new JObject { ["productType"] = productType, ["attributes"] = attrs };
        }
        /// <summary>
        /// Truncates to at most max characters, returning "" for null or empty input. For example,
        /// KisaMetin("abcdef", 3) gives "abc".
        /// </summary>
        private static string KisaMetin(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > max ? s.Substring(0, max) : s;
        }
        /// <summary>
        /// Panel entry points reuse the menu click handlers, passing a null sender and empty event
        /// args.
        /// </summary>
        internal void AmazonPanelUrunBazliAc()
        {
            amazonUrunBazliToolStripMenuItem_Click(null, EventArgs.Empty);
        }
        internal void AmazonPanelIncelemeAc()
        {
            AmazonPanelUrunBazliAc();
            // If the matching screen field is still null after opening, the review call is skipped
            // silently.
            Amazon_urun_bazli_eslestirme?.IncelemeAc();
        }
        internal void AmazonPanelAyarlarAc()
        {
            amazonAyarlarToolStripMenuItem_Click(null, EventArgs.Empty);
        }
        internal void AmazonPanelMagazaEkleAc()
        {
            amazonMagazaEkleToolStripMenuItem_Click(null, EventArgs.Empty);
        }
        internal void AmazonPanelLog(string satir) => UIThreadHelper.AppendTextSafe(richTextBox1, satir + "\n");
        internal string AmazonMagazaForDb(string magazaAdi, string magazaId) =>
            FormatMagazaForDb(magazaAdi, magazaId);
        /// <summary>
        /// The send and manual stock/price work run on a thread-pool thread via Task.Run, so the
        /// panel's UI thread is not blocked while they run.
        /// </summary>
        internal Task AmazonPanelGonderAsync(string magazaAdi, string magazaId, string tedarikci) =>
            Task.Run(() => SendAmazonProductsForTedarikciAsync(magazaAdi, magazaId, tedarikci));
        internal Task AmazonPanelStokFiyatAsync(string magazaAdi, string magazaId, string tedarikci, bool stokMu) =>
            Task.Run(() => amazon_manuel_stok_fiyat_guncelleme(magazaAdi, magazaId, tedarikci, stokMu));
        internal Task AmazonPanelTemizlikAsync() => AmazonGonderilenleriSilAsync();
        /// <summary>
        /// Turns a refused start into an exception carrying a user-facing message, so the panel can
        /// report that a full update is already running.
        /// </summary>
        internal async Task AmazonPanelTamGuncelleAsync()
        {
            if (!await AmazonTamBaslatAsync())
                throw new InvalidOperationException("Amazon tam stok fiyat güncellemesi zaten çalışıyor; bitince yeniden başlatabilirsiniz.");
        }

        // ──────────────────────────────────────────────────────────────────
        // AMAZON : Bu mağazaya ürün bazlı eşleştirmeyle gönderilmiş (kayıtlı) SKU'lar → ürün tipi
        // ──────────────────────────────────────────────────────────────────
        private static async Task<Dictionary<string, string>> AmazonKayitliSkulariGetirAsync(string magazaId)
        {
            // Ensures the local database exists before querying, because the table may not have
            // been created yet on first use.
            await AmazonYerelDb.EnsureDatabaseAsync();
            // Maps SKU to product type for one store. Keys compare ordinally, and if a SKU appears
            // twice, the later row overwrites the earlier one. A null store id is queried as "".
            var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var conn = new System.Data.SQLite.SQLiteConnection(AmazonYerelDb.Baglanti()))
            {
                await conn.OpenAsync();
                using (var cmd = new System.Data.SQLite.SQLiteCommand("SELECT sku, product_type FROM listing_tipleri WHERE magaza = @m;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", (magazaId ?? "").Trim());
                    using (var rdr = await cmd.ExecuteReaderAsync())
                        while (await rdr.ReadAsync())
                            sonuc[rdr["sku"].ToString()] = rdr["product_type"]?.ToString() ?? "";
                }
            }
            return sonuc;
        }

        // ──────────────────────────────────────────────────────────────────
        // AMAZON : Gönderime hazır katalog kararlarından (katalog_eslesme) gönderim partisi kurar.
        // eslesti + ASIN → mevcut karta teklif; bulunamadi + tip önerisi → yeni kart.
        // Anahtar "kod" ana ürün, "kod|varyantBarkod" varyanttır. tekAnahtar verilirse yalnız o kayıt.
        // ──────────────────────────────────────────────────────────────────
        internal static async Task<List<AmazonGonderimYardimcisi.GonderilecekUrun>> AmazonPartiKurAsync(string tedarikci, string tekAnahtar, Action<string> log)
        {
            // Two passes follow. The first collects every decision for the supplier (or the single
            // key) and closes that connection. The second looks each one up in the product
            // database and adds only the decisions that resolve to data.
            var parti = new List<AmazonGonderimYardimcisi.GonderilecekUrun>();
            var kararlar = new List<(string Anahtar, string Asin, string Tip, string Durum)>();
            await AmazonYerelDb.EnsureDatabaseAsync();
            using (var conn = new System.Data.SQLite.SQLiteConnection(AmazonYerelDb.Baglanti()))
            {
                await conn.OpenAsync();
                // The urun_kodu filter is appended only when tekAnahtar is non-null. Its parameter
                // is added under the same condition, keeping the SQL and its parameters in step.
                using (var cmd = new System.Data.SQLite.SQLiteCommand("SELECT urun_kodu, asin, product_type, durum FROM katalog_eslesme WHERE tedarikci = @t"
                    + (tekAnahtar == null ? "" : " AND urun_kodu = @u") + " ORDER BY urun_kodu;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    if (tekAnahtar != null) cmd.Parameters.AddWithValue("@u", tekAnahtar.Trim());
                    using (var rdr = await cmd.ExecuteReaderAsync())
                        while (await rdr.ReadAsync())
                            kararlar.Add((rdr["urun_kodu"].ToString(), rdr["asin"]?.ToString() ?? "", rdr["product_type"]?.ToString() ?? "", rdr["durum"]?.ToString() ?? ""));
                }
            }
            using (var conn = new System.Data.SQLite.SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await conn.OpenAsync();
                foreach (var k in kararlar)
                {
                    // A match requires durum "eslesti" with an ASIN, which becomes an offer on an
                    // existing card. "bulunamadi" with a suggested type becomes a new card. Every
                    // other decision is logged with a reason and skipped.
                    bool eslesti = k.Durum == "eslesti" && !string.IsNullOrWhiteSpace(k.Asin);
                    bool yeniKart = k.Durum == "bulunamadi" && !string.IsNullOrWhiteSpace(k.Tip);
                    if (!eslesti && !yeniKart)
                    {
                        log?.Invoke("[NEDEN] " + k.Anahtar + " gönderilemez: karar '" + k.Durum + "' — Amazon Ürün Bazlı Eşleştirme ekranından karar verdirin.");
                        continue;
                    }
                    // Splits the key at the first '|'. "ABC|8690001" gives anaKod "ABC" and
                    // varyantBarkod "8690001". Because the test is ayrac > 0, a key starting with
                    // '|' is treated entirely as a main product code.
                    int ayrac = k.Anahtar.IndexOf('|');
                    string anaKod = ayrac > 0 ? k.Anahtar.Substring(0, ayrac) : k.Anahtar;
                    string varyantBarkod = ayrac > 0 ? k.Anahtar.Substring(ayrac + 1) : null;
                    // ad stays null unless a product row is read, and column nulls become "". The
                    // null check below therefore means the product is absent, not merely unnamed.
                    string ad = null, marka = "", kategoriYolu = "", barkod = "", fiyatMetni = "0", stokMetni = "0";
                    // If several rows share the supplier and code, the one with the lowest rowid
                    // is used.
                    using (var cmd = new System.Data.SQLite.SQLiteCommand("SELECT urun_adi, marka, kategori_yolu, barkod, fiyat, stok FROM urun_tablosu WHERE kaynak_adi = @t AND urun_kodu = @u ORDER BY rowid LIMIT 1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                        cmd.Parameters.AddWithValue("@u", anaKod);
                        using (var rdr = await cmd.ExecuteReaderAsync())
                            if (await rdr.ReadAsync())
                            {
                                ad = rdr["urun_adi"]?.ToString() ?? "";
                                marka = rdr["marka"]?.ToString() ?? "";
                                kategoriYolu = rdr["kategori_yolu"]?.ToString() ?? "";
                                barkod = rdr["barkod"]?.ToString() ?? "";
                                fiyatMetni = rdr["fiyat"]?.ToString() ?? "0";
                                stokMetni = rdr["stok"]?.ToString() ?? "0";
                            }
                    }
                    if (ad == null)
                    {
                        log?.Invoke("[NEDEN] " + k.Anahtar + " gönderilemez: ürün urun_tablosu'nda bulunamadı.");
                        continue;
                    }
                    // For a variant, the non-blank variant values are appended to the name, and
                    // the variant's own price and stock replace the product's. For example,
                    // "Tişört" with values "Kırmızı" and "L" becomes "Tişört Kırmızı L".
                    if (varyantBarkod != null)
                    {
                        bool bulundu = false;
                        using (var cmd = new System.Data.SQLite.SQLiteCommand("SELECT varyant_degeri_1, varyant_degeri_2, varyant_fiyat, varyant_stok FROM urun_varyantlari WHERE kaynak_adi = @t AND urun_kodu = @u AND varyant_barkod = @b LIMIT 1;", conn))
                        {
                            cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                            cmd.Parameters.AddWithValue("@u", anaKod);
                            cmd.Parameters.AddWithValue("@b", varyantBarkod);
                            using (var rdr = await cmd.ExecuteReaderAsync())
                                if (await rdr.ReadAsync())
                                {
                                    bulundu = true;
                                    foreach (string d in new[] { rdr["varyant_degeri_1"]?.ToString(), rdr["varyant_degeri_2"]?.ToString() })
                                        if (!string.IsNullOrWhiteSpace(d)) ad += " " + d.Trim();
                                    fiyatMetni = rdr["varyant_fiyat"]?.ToString() ?? "0";
                                    stokMetni = rdr["varyant_stok"]?.ToString() ?? "0";
                                }
                        }
                        if (!bulundu)
                        {
                            log?.Invoke("[NEDEN] " + k.Anahtar + " gönderilemez: varyant verisi urun_varyantlari'nda bulunamadı (" + varyantBarkod + ").");
                            continue;
                        }
                    }
                    // Price parses with the invariant culture and stock with the current culture.
                    // A failed parse leaves 0 rather than skipping the item.
                    decimal.TryParse(fiyatMetni, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal fiyat);
                    int.TryParse(stokMetni, out int stok);
                    // OrijinalKod and Barkod prefer the variant barcode. For a main product,
                    // Barkod uses the stored barcode, or the product code when that is blank.
                    parti.Add(new AmazonGonderimYardimcisi.GonderilecekUrun
                    {
                        Anahtar = k.Anahtar,
                        OrijinalKod = varyantBarkod ?? anaKod,
                        VaryantMi = varyantBarkod != null,
                        Ad = ad,
                        Marka = marka,
                        KategoriYolu = kategoriYolu,
                        Asin = eslesti ? k.Asin : null,
                        ProductType = k.Tip,
                        BazFiyat = fiyat,
                        Stok = stok,
                        YeniKart = !eslesti,
                        TipOnerisi = eslesti ? null : k.Tip,
                        Barkod = varyantBarkod ?? (string.IsNullOrWhiteSpace(barkod) ? anaKod : barkod)
                    });
                }
            }
            return parti;
        }

        // ──────────────────────────────────────────────────────────────────
        // AMAZON : Tedarikçinin gönderime hazır kararlarını bu mağazaya gönderir (menü ve süreç paneli).
        // Kara liste, kritik stok, izinli kategori/marka, kâr zinciri ve mükerrer gönderim
        // süzgeçleri AmazonGonderimYardimcisi.PartiGonderAsync içindedir.
        // ──────────────────────────────────────────────────────────────────
        private async Task SendAmazonProductsForTedarikciAsync(string magazaAdi, string magazaId, string tedarikci)
        {
            const string etiket = "[AMZ-GÖNDER]";
            Action<string> log = satir => UIThreadHelper.AppendTextSafe(richTextBox1, etiket + " " + satir + "\n");
            try
            {
                // No log is passed here, so the per-decision skip reasons are not written during
                // menu or panel sends. Only the ready count is reported.
                var parti = await AmazonPartiKurAsync(tedarikci, null, null);
                log(magazaAdi + "/" + tedarikci + " → gönderime hazır karar: " + parti.Count);
                if (parti.Count == 0) return;

                // The first token call passes false. The client's refresh callback passes true, so
                // an expired token can be renewed during the send.
                string token = await AmazonMagazaManager.AccessTokenAlAsync(_amazonEngineHttp, magazaId, false);
                var baglam = new AmazonGonderimYardimcisi.MagazaBaglami
                {
                    MagazaId = magazaId,
                    MagazaAdi = magazaAdi,
                    MagazaForDb = FormatMagazaForDb(magazaAdi, magazaId),
                    Api = new AmazonApiClient(token, magazaId, _ => AmazonMagazaManager.AccessTokenAlAsync(_amazonEngineHttp, magazaId, true))
                };
                // Store settings are refreshed for this supplier before sending, so the filters
                // inside PartiGonderAsync see current values.
                await AmazonGonderimYardimcisi.BaglamAyarlariniTazeleAsync(baglam, tedarikci);
                var s = await AmazonGonderimYardimcisi.PartiGonderAsync(new List<AmazonGonderimYardimcisi.MagazaBaglami> { baglam },
                    tedarikci, parti, log, System.Threading.CancellationToken.None);
                log("Bitti. Gönderilen: " + s.gonderilen + " (yeni kart " + s.yenikart + ") | Zaten gönderilmiş: " + s.fark + " | Süzgeçte kalan: " + s.filtre + " | Hatalı: " + s.hatali);
            }
            catch (Exception ex)
            {
                // Every failure, including token and database errors, is logged rather than
                // rethrown, so the task returned by AmazonPanelGonderAsync completes normally.
                log("[ERR] " + ex.Message);
            }
        }

        // ──────────────────────────────────────────────────────────────────
        // AMAZON : Süreç panelindeki "Gönderilenleri Sil": kayıtlı (gönderilmiş) tüm SKU'ların
        // tekliflerini mağazalarından kaldırır; katalog kartlarına dokunulmaz.
        // ──────────────────────────────────────────────────────────────────
        private async Task AmazonGonderilenleriSilAsync()
        {
            // Every recorded SKU across all stores is loaded, so cleanup is not limited to one
            // store or supplier.
            await AmazonYerelDb.EnsureDatabaseAsync();
            var kayitlar = new List<(string Magaza, string Sku)>();
            using (var conn = new System.Data.SQLite.SQLiteConnection(AmazonYerelDb.Baglanti()))
            {
                await conn.OpenAsync();
                using (var cmd = new System.Data.SQLite.SQLiteCommand("SELECT magaza, sku FROM listing_tipleri ORDER BY magaza;", conn))
                using (var rdr = await cmd.ExecuteReaderAsync())
                    while (await rdr.ReadAsync())
                        kayitlar.Add((rdr["magaza"].ToString(), rdr["sku"].ToString()));
            }
            if (kayitlar.Count == 0)
            {
                MessageBox.Show("Amazon'a gönderilmiş kayıtlı ürün yok; silinecek bir şey bulunmuyor.", "Temizlik", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The confirmation defaults to No, and any answer other than Yes ends the method
            // without sending a request.
            if (MessageBox.Show("Gönderilmiş " + kayitlar.Count + " SKU'nun teklifi mağazalarınızdan kaldırılacak (katalog kartlarına dokunulmaz).\n\nDevam edilsin mi?",
                "Amazon Gönderilenleri Sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            int silinen = 0, hatali = 0;
            // The network loop runs off the UI thread. The counters are changed only inside it,
            // one SKU at a time, and are read after it is awaited.
            await Task.Run(async () =>
            {
                // One client is built per store. If its token cannot be obtained, every SKU of
                // that store counts as failed and the next store is tried.
                foreach (var grup in kayitlar.GroupBy(k => k.Magaza))
                {
                    AmazonApiClient api;
                    try
                    {
                        string mid = grup.Key;
                        api = new AmazonApiClient(await AmazonMagazaManager.AccessTokenAlAsync(_amazonEngineHttp, mid, false), mid,
                            _ => AmazonMagazaManager.AccessTokenAlAsync(_amazonEngineHttp, mid, true));
                    }
                    catch (Exception ex)
                    {
                        hatali += grup.Count();
                        UIThreadHelper.AppendTextSafe(richTextBox1, "[AMZ-SIL] " + grup.Key + " token alınamadı: " + ex.Message + "\n");
                        continue;
                    }
                    foreach (var k in grup)
                    {
                        // An error whose message contains "404" is swallowed, so an offer that is
                        // already gone counts as removed and its local row is deleted.
                        try { await api.ListingSilAsync(k.Sku, System.Threading.CancellationToken.None); }
                        catch (Exception ex) when (ex.Message.Contains("404")) { }
                        catch (Exception ex)
                        {
                            hatali++;
                            UIThreadHelper.AppendTextSafe(richTextBox1, "[AMZ-SIL][ERR] " + k.Sku + " → " + KisaMetin(ex.Message, 150) + "\n");
                            continue;
                        }
                        // The local row is deleted only after a successful or 404 removal. A
                        // failed SKU stays in listing_tipleri and is tried again on a later run.
                        silinen++;
                        using (var del = new System.Data.SQLite.SQLiteConnection(AmazonYerelDb.Baglanti()))
                        {
                            del.Open();
                            using (var d = new System.Data.SQLite.SQLiteCommand("DELETE FROM listing_tipleri WHERE magaza=@m AND sku=@s;", del))
                            {
                                d.Parameters.AddWithValue("@m", k.Magaza);
                                d.Parameters.AddWithValue("@s", k.Sku);
                                d.ExecuteNonQuery();
                            }
                        }
                        // The delay between requests is waited after each removed SKU, but not
                        // after failures.
                        await Task.Delay(AmazonIstekArasiMs);
                    }
                }
            });
            UIThreadHelper.AppendTextSafe(richTextBox1, "[AMZ-SIL] Gönderilenleri sil bitti. Silinen/zaten yok: " + silinen + " | Hatalı: " + hatali + "\n");
        }

        /// <summary>
        /// Ürün bazlı eşleştirme ekranının koşusu için katalog kararı (önbellek ya da barkod/ad araması).
        /// </summary>
        internal async Task<string> AmazonKatalogKararDurumAsync(AmazonApiClient api, string tedarikci, string anahtar, string barkod, string urunAdi, string marka)
        {
            // The stored type suggestion for the key is read first and passed as the expected
            // product type. Only the Durum part of the decision is returned to the matching
            // screen.
            await AmazonYerelDb.EnsureDatabaseAsync();
            string beklenenTip = await AmazonYerelDb.UrunTipOnerisiGetirAsync(tedarikci, anahtar);
            return (await AmazonKatalogKararVerAsync(api, tedarikci, anahtar, barkod, urunAdi, marka, beklenenTip)).Durum;
        }
    }
}
