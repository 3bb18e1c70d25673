/*
 * Pushes stock quantities from local SQLite databases to Hepsiburada, once for each
 * store-and-supplier pair chosen in the grid. It first collects the pairs whose credentials are
 * cached. For each pair in turn it checks the credentials with a one-item product request, then
 * loads the blacklist, the critical-stock threshold and the SKU-rewrite settings, all keyed by a
 * composite store string. It then reads the supplier's products. A product with variants adds one
 * row per variant and a product without variants adds one row for itself; the rows collect in one
 * shared list that goes out in batches through HbYuklemeKapisi, with a pause after each full
 * batch, while progress and errors are written to richTextBox1 through UIThreadHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Data.SQLite;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System.Net;
using OpenAI.Chat;
using OpenAI;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Stores are handled one after another, because each loop iteration awaits its worker
        /// before the next one starts, so uploads from different stores never interleave.
        /// </summary>
        private async Task HepsiburadaStokGonder()
        {
            // --- ADIM 1: HEPSİBURADA STOK KONTROLÜ ---
            var hbMagazalar = new List<(string magazaAdi, string merchantId, string servisAnahtari, string tedarikci)>();
            // Without the store column no pairs are collected, and the method ends without sending
            // anything.
            if (dataGridView1.Columns.Contains("Hepsiburada_Magaza_ayarla"))
            {
                foreach (DataGridViewRow row in dataGridView1.Rows)
                {
                    if (row.IsNewRow) continue;
                    if (row.Cells["Hepsiburada_Magaza_ayarla"] is DataGridViewComboBoxCell combo)
                    {
                        // The edited text comes first, so a selection the grid has not yet
                        // committed still counts. Value is read only when EditedFormattedValue is
                        // null, and a blank result skips the row.
                        string adi = combo.EditedFormattedValue?.ToString()?.Trim() ?? combo.Value?.ToString()?.Trim() ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(adi)) continue;

                        // A row is skipped silently when its store has no cached entry or when the
                        // merchant id or service key is empty.
                        if (ayarlar_cs.CredsCache.TryGetValue(("Hepsiburada", adi), out var creds) &&
                            !string.IsNullOrEmpty(creds.MerchantId) && !string.IsNullOrEmpty(creds.ServisAnahtari))
                        {
                            // Duplicates are judged by merchant id plus supplier, so two rows that
                            // name different stores with the same merchant id and the same
                            // supplier produce one upload.
                            string tedarikci = GetCellDisplayString(row.Cells["Hepsiburada_dropdown_tedarikci"]);
                            // Aynı mağaza+tedarikçi kombosu tekrarlanırsa atla
                            if (!hbMagazalar.Any(m => m.merchantId == creds.MerchantId && m.tedarikci == tedarikci))
                                hbMagazalar.Add((adi, creds.MerchantId, creds.ServisAnahtari, tedarikci));
                        }
                    }
                }
            }
            foreach (var (magazaAdi, merchantId, servisAnahtari, tedarikci) in hbMagazalar)
            {
                // Local worker for one pair. It captures the loop's tuple values, so each
                // iteration's worker uses its own store, credentials and supplier.
                async Task HbMagazaStokGonderAsync()
                {
                    try
                    {
                        using var apiClient = new HttpClient();
                        // Basic authentication token built from the trimmed credentials: merchant
                        // "M1" with key "K" becomes the Base64 text of "M1:K".
                        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(merchantId.Trim() + ":" + servisAnahtari.Trim()));
                        apiClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
                        apiClient.DefaultRequestHeaders.Add("User-Agent", "pazarapi_dev");
                        apiClient.DefaultRequestHeaders.Add("Accept", "application/json");
                        
                        // Requesting a single product keeps the check light. Only 401 and 403 stop
                        // the store; any other status, including server errors, lets processing
                        // continue.
                        var checkUrl = "https://mpop.hepsiburada.com/product/api/products?page=0&size=1";
                        var resp = await apiClient.GetAsync(checkUrl).ConfigureAwait(false);
                        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                        {
                            UIThreadHelper.AppendTextSafe(this.richTextBox1, $"[HATA] Mağaza API bilgileri geçersiz veya pasif (HTTP {(int)resp.StatusCode}). {magazaAdi} atlanıyor...\r\n-----------------------------------------\r\n");
                            // This return leaves the whole worker, so nothing is read or sent for
                            // this store.
                            return;
                        }
                    }
                    catch (Exception apiEx)
                    {
                        // A network failure during the check is only a warning, and the store is
                        // still processed.
                        UIThreadHelper.AppendTextSafe(this.richTextBox1, $"[UYARI] API kontrolü sırasında ağ hatası. İşleme devam ediliyor... Hata: {apiEx.Message}\r\n");
                    }

                var sb = new StringBuilder();
                // Composite key such as "[Shop A, 12345]". The same text is matched against the
                // magaza column in kara_liste, kod_degistir_ayarlari and yeni_urun_kodlari, and it
                // is passed to the critical-stock lookup, so all of them must store it in this
                // exact format.
                var compositeMagaza = $"[{magazaAdi?.Trim()}, {merchantId?.Trim()}]";

                // Kara listedekiler (mağaza + tedarikçi kapsamında)
                var hbKaraListe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var hbKlConn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
                {
                    hbKlConn.Open();
                    using (var cmd = hbKlConn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = 'Hepsiburada' AND magaza = @m AND tedarikci = @t";
                        cmd.Parameters.AddWithValue("@m", compositeMagaza);
                        cmd.Parameters.AddWithValue("@t", tedarikci); using var r = cmd.ExecuteReader();
                        while (r.Read())
                        {
                            var k = r["urun_kodu"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(k)) hbKaraListe.Add(k.Trim());
                        }
                    }
                }

                // opencartdb.sqlite holds the source products, variants and settings, and
                // hepsiburada.sqlite holds the new-code mapping. The busy timeouts make a locked
                // database wait 15 and 60 seconds before a query fails.
                var _hbOtto_Cs = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
                var hbConnStr = "Data Source=hepsiburada.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;";

                int hbKritikStok = 0;
                // Kritik stok eşiği entegrasyon ayarlarından mağaza+tedarikçiye göre okunur.
                using (var _hbOttoConn_ks = new SQLiteConnection(_hbOtto_Cs))
                {
                    _hbOttoConn_ks.Open();
                    // A threshold of 0 turns off the critical-stock rule in both the product and
                    // the variant loops.
                    hbKritikStok = await GetKritikStokMagazaTedarikciAsync(_hbOttoConn_ks, "Hepsiburada",
                        compositeMagaza, tedarikci?.Trim() ?? string.Empty);
                }

                // --- ADIM 2: HEPSİBURADA ÜRÜN PARTİ GÖNDERİMİ ---
                sb.AppendLine($"[Hepsiburada] [STOK GÜNCELLEME] Mağaza: {magazaAdi} (ID: {merchantId})");
                sb.AppendLine($"   -> Tedarikçi: {tedarikci}");
                UIThreadHelper.AppendTextSafe(this.richTextBox1, sb.ToString());
                sb.Clear();

                // --- SKU ÜRETİM STRATEJİSİ ---
                // kod_degistir_ayarlari satırı varsa (platform+mağaza+tedarikçi bazlı):
                // rastgele barkod tipi tanımlıysa yeni_urun_kodlari eşlemesi, yoksa on_kod + kod + arka_kod
                var onKod = ""; var arkaKod = ""; string? rastgeleTip = null; bool varyantDegistir = false;
                // At most one settings row is read. With no row, every default stays in place and
                // SKUs are sent unchanged.
                using (var _sarConn = new SQLiteConnection(_hbOtto_Cs))
                {
                    _sarConn.Open();
                    using var _sarCmd = new SQLiteCommand(
                        "SELECT on_kod,\n" +
                        "       arka_kod,\n" +
                        "       rastgele_barkod_tipi,\n" +
                        "       varyant_barkod_degistir\n" +
                        "FROM kod_degistir_ayarlari\n" +
                        "WHERE platform  = 'Hepsiburada'\n" +
                        "  AND magaza    = @magaza\n" +
                        "  AND tedarikci = @tedarikci\n" +
                        "LIMIT 1", _sarConn);
                    _sarCmd.Parameters.AddWithValue("@magaza",    compositeMagaza);
                    _sarCmd.Parameters.AddWithValue("@tedarikci", tedarikci?.Trim() ?? string.Empty);
                    using var _sarR = _sarCmd.ExecuteReader();
                    if (_sarR.Read())
                    {
                        onKod  = _sarR["on_kod"]?.ToString()?.Trim()  ?? "";
                        arkaKod = _sarR["arka_kod"]?.ToString()?.Trim() ?? "";
                        rastgeleTip = _sarR["rastgele_barkod_tipi"]?.ToString();
                        var _vd = _sarR["varyant_barkod_degistir"]?.ToString();
                        // Variant barcodes are rewritten only when the column holds "Evet" in any
                        // letter case; any other value leaves them as they are.
                        varyantDegistir = !string.IsNullOrWhiteSpace(_vd) && _vd.Equals("Evet", StringComparison.OrdinalIgnoreCase);
                    }
                }

                // Eski ürün kodu için kayıtlı yeni ürün kodunu bulur; yoksa null döner.
                string YeniUrunKoduBul(string oldCode)
                {
                    // Opens a new connection on each call, so every product or variant that goes
                    // through HbKodUret with a random type set runs its own query.
                    using var _ykConn = new SQLiteConnection(hbConnStr);
                    _ykConn.Open();
                    using var _ykCmd = new SQLiteCommand(
                        "SELECT yeni_urun_kodu\n" +
                        "FROM yeni_urun_kodlari\n" +
                        "WHERE platform  = 'Hepsiburada'\n" +
                        "  AND magaza    = @magaza\n" +
                        "  AND tedarikci = @tedarikci\n" +
                        "  AND urun_kodu = @old\n" +
                        "LIMIT 1", _ykConn);
                    _ykCmd.Parameters.AddWithValue("@magaza",    compositeMagaza);
                    _ykCmd.Parameters.AddWithValue("@tedarikci", tedarikci?.Trim() ?? string.Empty);
                    _ykCmd.Parameters.AddWithValue("@old",       oldCode ?? string.Empty);
                    var yeniKod = _ykCmd.ExecuteScalar()?.ToString()?.Trim();
                    // A blank mapping counts the same as a missing one, so the caller falls back
                    // to the original code.
                    return string.IsNullOrWhiteSpace(yeniKod) ? null : yeniKod;
                }

                // Ayarlara göre gönderilecek SKU'yu üretir.
                string HbKodUret(string baseCode)
                {
                    // A random barcode type takes priority over the prefix and suffix, and a code
                    // with no mapping falls back to the base code. Otherwise prefix "AB" and
                    // suffix "-X" turn base "123" into "AB123-X".
                    if (!string.IsNullOrWhiteSpace(rastgeleTip))
                        return YeniUrunKoduBul(baseCode) ?? baseCode;
                    if (!string.IsNullOrWhiteSpace(onKod) || !string.IsNullOrWhiteSpace(arkaKod))
                        return onKod + baseCode + arkaKod;
                    return baseCode;
                }

                // ── stok topla ────────────────────────────────────────────────────
                var stokListesi = new List<(string urunKodu, int stok)>();
                // Only products whose kaynak_adi equals the trimmed supplier name are collected.
                using (var baseConn = new SQLiteConnection(_hbOtto_Cs))
                {
                    baseConn.Open();
                    using (var c0 = new SQLiteCommand(
                        "SELECT urun_kodu, stok FROM urun_tablosu WHERE kaynak_adi = @tedarikci", baseConn))
                    {
                        c0.Parameters.AddWithValue("@tedarikci", tedarikci?.Trim() ?? string.Empty);
                        using var r0 = c0.ExecuteReader();
                        while (r0.Read())
                        {
                            var uk = r0["urun_kodu"]?.ToString() ?? "";
                            if (string.IsNullOrWhiteSpace(uk)) continue; // yalnızca boş kod atla
                            // A stock value that is empty or cannot be parsed becomes 0.
                            int.TryParse(r0["stok"]?.ToString(), out int stok);
                            // Kritik stok sınırı (0 = devre dışı). Sınırın altındaki/eşit stoklar 0 yayınlanır.
                            if (hbKritikStok > 0 && stok <= hbKritikStok) stok = 0;
                            stokListesi.Add((uk.Trim(), stok));
                        }
                    }
                }

                // With no products for the supplier, only a message is written and no request is
                // made.
                if (stokListesi.Count == 0)
                {
                    UIThreadHelper.AppendTextSafe(this.richTextBox1, $"   -> Bu tedarikçiye ait stok kaydı bulunamadı.\r\n");
                }
                else
                {
                    // waitAfter=true ise partiden sonra beklenir; son partide beklenmez.
                    int batchIndex = 0;  // global batch sayaci (batch baslik numaralari icin)

                    // UTF8, BOM yok. ToUpper için tr-TR kültürü kullanılır.
                    var utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

                    // HB'ye partiler halinde gonderilecek (urun_kodu, stok) — varyant cozumunden sonra buraya yazilir
                    var batch = new List<(string urunKodu, int stok)>();

                    // The parameter hides the outer list but receives that same instance, so the
                    // Clear at the end empties the caller's list and the next batch starts fresh.
                    async Task HbStokBatchGonderAsync(List<(string urunKodu, int stok)> batch, bool waitAfter)
                    {
                        if (batch.Count == 0) return;
                        // The body is a JSON array of objects with merchantSku and quantity.
                        var jsonData = JsonConvert.SerializeObject(batch.Select(item => new
                        {
                            merchantSku = item.urunKodu,
                            quantity    = item.stok,
                        }).ToList(), Formatting.Indented);
                        // MerchantSKU'yu büyük harfe çevir
                        jsonData = Regex.Replace(jsonData, @"(?<=""merchantSku"":\s*"")(.*?)(?=\"")",
                            m => m.Value.ToUpper(new System.Globalization.CultureInfo("tr-TR")));

                        var bytes = utf8NoBom.GetBytes(jsonData);
                        // Sends the bytes to the "stock-uploads" target through HbYuklemeKapisi
                        // with no cancellation. Waiting messages from the gate carry the number of
                        // the batch being sent.
                        var res = await HbYuklemeKapisi.GonderAsync(
                            merchantId, servisAnahtari, "stock-uploads", bytes,
                            msg => UIThreadHelper.AppendTextSafe(this.richTextBox1,
                                       $"[BATCH {batchIndex + 1}] [BEKLE] {msg}\r\n"),
                            CancellationToken.None
                        );
                        // A 2xx code logs the response body. Any other code logs the error; the
                        // batch is still counted and cleared, and no retry is made here.
                        if (res.Kod >= 200 && res.Kod < 300)
                            UIThreadHelper.AppendTextSafe(this.richTextBox1,
                                $"[BATCH {batchIndex + 1}] [OK] {batch.Count} kayıt gönderildi. {res.Govde}\r\n");
                        else
                            UIThreadHelper.AppendTextSafe(this.richTextBox1,
                                $"[BATCH {batchIndex + 1}] [HATA] Parti gönderilemedi: {res.Hata}\r\n");
                        batchIndex++;
                        if (waitAfter)
                        {
                            // batchIndex has already been increased, so this message shows the
                            // same number as the batch just sent.
                            UIThreadHelper.AppendTextSafe(this.richTextBox1, $"[BATCH {batchIndex}] 5 sn bekleniyor...\r\n");
                            await Task.Delay(5000);
                        }
                        // The list is cleared only after the pause, whether the upload succeeded
                        // or not.
                        batch.Clear();
                    }

                    // Varyantı olan ürünlerde varyant stokları, olmayanlarda ana ürün stoku gönderilir.
                    using (var varyantConn = new SQLiteConnection(_hbOtto_Cs))
                    {
                        varyantConn.Open();
                        foreach (var (urunKodu, urunStok) in stokListesi)
                        {
                            bool varyantBulundu = false;
                            using (var vCmd = new SQLiteCommand(
                                "SELECT varyant_barkod, varyant_stok\n" +
                                "FROM urun_varyantlari\n" +
                                "WHERE urun_kodu  = @urunKodu\n" +
                                "  AND kaynak_adi = @tedarikci", varyantConn))
                            {
                                vCmd.Parameters.AddWithValue("@urunKodu",  urunKodu);
                                vCmd.Parameters.AddWithValue("@tedarikci", tedarikci?.Trim() ?? string.Empty);
                                using (var vR = vCmd.ExecuteReader())
                                {
                                    while (vR.Read())
                                    {
                                        varyantBulundu = true;
                                        var varyantBarkod = vR["varyant_barkod"]?.ToString();
                                        // A variant with an empty barcode is sent under the parent
                                        // product's code.
                                        if (string.IsNullOrWhiteSpace(varyantBarkod)) varyantBarkod = urunKodu;
                                        int.TryParse(vR["varyant_stok"]?.ToString(), out int varyantStok);
                                        if (hbKritikStok > 0 && varyantStok <= hbKritikStok) varyantStok = 0;
                                        // The blacklist is checked against either the variant
                                        // barcode or the parent code before any SKU rewrite, so
                                        // its entries must hold the raw codes.
                                        if (hbKaraListe.Contains(varyantBarkod) || hbKaraListe.Contains(urunKodu)) varyantStok = 0;
                                        // Variant codes go through HbKodUret only when
                                        // varyantDegistir is set, while parent codes always go
                                        // through it.
                                        var varyantSku = varyantDegistir ? HbKodUret(varyantBarkod) : varyantBarkod;
                                        batch.Add((varyantSku, varyantStok));
                                        // A full batch is sent at once and followed by a 5-second
                                        // pause.
                                        if (batch.Count >= HbPartiBoyutu)
                                            await HbStokBatchGonderAsync(batch, true);
                                    }
                                }
                            }
                            // A product with at least one variant row sends no row of its own, so
                            // its own stock value is not published.
                            if (varyantBulundu) continue;

                            var anaSku = HbKodUret(urunKodu);
                            int anaStok = urunStok;
                            // The critical-stock rule was already applied when the list was built,
                            // so only the blacklist is checked here.
                            if (hbKaraListe.Contains(urunKodu)) anaStok = 0;
                            batch.Add((anaSku, anaStok));
                            if (batch.Count >= HbPartiBoyutu)
                                await HbStokBatchGonderAsync(batch, true);
                        }
                    }

                    // The remainder goes out without a pause. When the total is an exact multiple
                    // of HbPartiBoyutu, the last full batch has already paused and emptied the
                    // list, so this call is skipped.
                    if (batch.Count > 0)
                        await HbStokBatchGonderAsync(batch, false);
                }
                }

                // Awaited inside the loop, so the next store starts only after this one's last
                // batch is done.
                await HbMagazaStokGonderAsync();
            }
        }
    }
}
