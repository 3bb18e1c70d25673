/*
 * Adds marketplace routines to the main form, all logging to richTextBox1. The Hepsiburada routine
 * builds a supplier's barcodes from local SQLite and rewrites them using the store's code-change
 * settings. It looks up each barcode's listing, deactivates every found listing, and then deletes
 * them. Those HTTP calls go through a retry helper that waits longer after each failure. The PTT
 * AVM handler queues one job per store and supplier and runs them one at a time under
 * _pttUpdateLock, re-queuing jobs after server failures. The Idefix and Çiçeksepeti handlers
 * rebuild their menus from loaders and open a single instance of each store-add form.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        // =========================================================
        // YARDIMCI FONKSİYONLAR (HEPSIBURADA TEK-TEK SİLME/KAPATMA)
        // =========================================================
        private static string NormalizeHbSku(string sku)
        {
            // Null or whitespace input comes back unchanged, so callers can get null back.
            // Otherwise the value is trimmed and uppercased with Turkish culture, so a lowercase
            // "i" becomes dotted "İ" rather than "I". Two SKUs only compare equal if both passed
            // through this function.
            if (string.IsNullOrWhiteSpace(sku)) return sku;
            return sku.Trim().ToUpper(new System.Globalization.CultureInfo("tr-TR"));
        }

        // =========================================================
        // HEPSIBURADA MAĞAZA TOPLU KAPATMA & SİLME FONKSİYONU
        // =========================================================
        private async System.Threading.Tasks.Task HepsiburadaSatisKapatVeSilAsync(
            string merchantId,
            string servisAnahtari,
            string magazaAdi,
            string tedarikci)
        {
            try
            {
                // Both values are needed for the Basic auth header built later. If either is
                // missing, the run ends after one log line, before any database or network access.
                if (string.IsNullOrWhiteSpace(merchantId) || string.IsNullOrWhiteSpace(servisAnahtari))
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "❌ Hata: Merchant ID veya Servis Anahtarı belirtilmemiş.\r\n");
                    return;
                }

                string opencartConnStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;";
                string hbConnStr = "Data Source=hepsiburada.sqlite;Version=3;Journal Mode=WAL;";
                // Both kod_degistir_ayarlari and yeni_urun_kodlari are keyed by this "[name, id]"
                // text. For example, magazaAdi " Shop " and merchantId "123" give "[Shop, 123]". A
                // null magazaAdi throws here, and the outer catch logs it.
                string compositeMagaza = $"[{magazaAdi.Trim()}, {merchantId.Trim()}]";

                UIThreadHelper.AppendTextSafe(richTextBox1,
                    $"\r\n🚀 Hepsiburada satış kapatma & silme işlemi başlatıldı.\r\n" +
                    $"Mağaza: {magazaAdi} | Tedarikçi: {tedarikci}\r\n");

                // 1) Kod Değiştir Ayarlarını Çek
                string onKod = "";
                // These defaults stay in place when no settings row exists, so MapCode then
                // returns every code unchanged.
                string arkaKod = "";
                string rastgeleTip = null;
                bool evetDegistir = false;

                using (var conn = new System.Data.SQLite.SQLiteConnection(opencartConnStr))
                {
                    conn.Open();
                    // Only the first matching settings row is read. Blank or NULL columns keep the
                    // defaults above.
                    using (var cmd = new System.Data.SQLite.SQLiteCommand(@"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform='Hepsiburada' AND magaza=@magaza AND tedarikci=@tedarikci LIMIT 1", conn))
                    {
                        cmd.Parameters.AddWithValue("@magaza", compositeMagaza);
                        cmd.Parameters.AddWithValue("@tedarikci", tedarikci ?? "");
                        using (var rdr = cmd.ExecuteReader())
                        {
                            if (rdr.Read())
                            {
                                onKod = rdr["on_kod"] != DBNull.Value ? rdr["on_kod"].ToString().Trim() : "";
                                arkaKod = rdr["arka_kod"] != DBNull.Value ? rdr["arka_kod"].ToString().Trim() : "";
                                rastgeleTip = rdr["rastgele_barkod_tipi"] != DBNull.Value ? rdr["rastgele_barkod_tipi"].ToString() : null;
                                string evVal = rdr["varyant_barkod_degistir"] != DBNull.Value ? rdr["varyant_barkod_degistir"].ToString() : "";
                                evetDegistir = !string.IsNullOrWhiteSpace(evVal) && evVal.Equals("Evet", StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }
                }

                // Helper: eski kod için hepsiburada veritabanındaki yeni ürün kodunu oku
                Func<string, string> LookupYeniKod = (oldCode) =>
                {
                    // Each call opens its own connection to hepsiburada.sqlite and runs one scalar
                    // query. It returns null when there is no row or the stored value is blank,
                    // which lets MapCode fall back to the original code.
                    using (var hbConn = new System.Data.SQLite.SQLiteConnection(hbConnStr))
                    {
                        hbConn.Open();
                        using (var cmd = new System.Data.SQLite.SQLiteCommand(@"
SELECT yeni_urun_kodu FROM yeni_urun_kodlari
WHERE platform='Hepsiburada' AND magaza=@magaza AND tedarikci=@tedarikci AND urun_kodu=@old LIMIT 1", hbConn))
                        {
                            cmd.Parameters.AddWithValue("@magaza", compositeMagaza);
                            cmd.Parameters.AddWithValue("@tedarikci", tedarikci ?? "");
                            cmd.Parameters.AddWithValue("@old", oldCode ?? "");
                            object val = cmd.ExecuteScalar();
                            string retVal = val != null ? val.ToString().Trim() : null;
                            return string.IsNullOrWhiteSpace(retVal) ? null : retVal;
                        }
                    }
                };

                // Bu fonksiyon bir kaynağın/barkodun KULLANDIĞI pazaryeri barkodunu (önek/arka ekle veya rastgele kimlik) üretir
                Func<string, string> MapCode = (baseCode) =>
                {
                    // The checks run in a fixed order. If a random barcode type is set, the stored
                    // replacement code is used, falling back to the input code; prefix and suffix
                    // are ignored in that case. Otherwise a prefix or suffix is wrapped around the
                    // code: onKod "AB", arkaKod "-X" and code "123" give "AB123-X". With neither
                    // setting, the code is returned unchanged.
                    if (!string.IsNullOrWhiteSpace(rastgeleTip))
                        return LookupYeniKod(baseCode) ?? baseCode;
                    if (!string.IsNullOrWhiteSpace(onKod) || !string.IsNullOrWhiteSpace(arkaKod))
                        return onKod + baseCode + arkaKod;
                    return baseCode;
                };

                // 2) Yerel SQLite'dan tedarikçinin ürünlerini çek
                List<string> allBarcodes = new List<string>();

                // allBarcodes is not deduplicated. Repeated barcodes are each queried, and each
                // one counts in the totals.
                using (var conn = new System.Data.SQLite.SQLiteConnection(opencartConnStr))
                {
                    conn.Open();

                    // Yerel tablodaki ürün kodları (urun_kodu)
                    var urunKodlari = new List<string>();
                    // All product codes are read into a list first, so this reader is closed
                    // before the per-product variant queries reuse the same connection.
                    using (var cmd = new System.Data.SQLite.SQLiteCommand(
                        "SELECT urun_kodu FROM urun_tablosu WHERE kaynak_adi=@kaynak", conn))
                    {
                        cmd.Parameters.AddWithValue("@kaynak", tedarikci ?? "");
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                string uk = rdr["urun_kodu"] != DBNull.Value ? rdr["urun_kodu"].ToString().Trim() : "";
                                if (!string.IsNullOrWhiteSpace(uk)) urunKodlari.Add(uk);
                            }
                        }
                    }

                    // Each product contributes either its variant barcodes or its own mapped
                    // product code, never both.
                    foreach (var urunKodu in urunKodlari)
                    {
                        // urun_varyantlari dolu mu kontrol et
                        bool hasVariants = false;
                        using (var cmd = new System.Data.SQLite.SQLiteCommand(@"SELECT varyant_barkod FROM urun_varyantlari 
                                    WHERE urun_kodu=@urunKodu AND kaynak_adi=@tedarikci", conn))
                        {
                            cmd.Parameters.AddWithValue("@urunKodu", urunKodu);
                            cmd.Parameters.AddWithValue("@tedarikci", tedarikci ?? "");
                            using (var rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    // The flag is set for any variant row, even one with a blank
                                    // barcode. So a product whose variant barcodes are all blank
                                    // adds nothing, and it does not fall back to its product code.
                                    hasVariants = true;
                                    string vBarkod = rdr["varyant_barkod"] != DBNull.Value ? rdr["varyant_barkod"].ToString().Trim() : "";
                                    if (!string.IsNullOrWhiteSpace(vBarkod))
                                    {
                                        // Every stored entry is mapped if the setting allows it
                                        // and then normalized. This way the listing query and the
                                        // merchantSku comparison use the same casing.
                                        string mappedFull = (evetDegistir) ? MapCode(vBarkod) : vBarkod;
                                        mappedFull = NormalizeHbSku(mappedFull);
                                        allBarcodes.Add(mappedFull);
                                    }
                                }
                            }
                        }

                        // Eğer urun_varyantlari tamamen boşsa (ürüne hiç varyant inşa edilmemişse), direk ana urun_kodunu kullan
                        if (!hasVariants)
                        {
                            // This branch applies MapCode without checking evetDegistir, unlike
                            // the variant branch.
                            string baseFull = MapCode(urunKodu);
                            baseFull = NormalizeHbSku(baseFull);
                            allBarcodes.Add(baseFull);
                        }
                    }
                }

                // With no barcodes, the method returns before any HTTP client is created.
                if (allBarcodes.Count == 0)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "⚠️ Barkod bulunamadı.\r\n");
                    return;
                }

                UIThreadHelper.AppendTextSafe(richTextBox1, $"📦 Toplam {allBarcodes.Count} barkod bulundu, liste toplanıyor...\r\n");

                using (var http = new System.Net.Http.HttpClient())
                {
                    // The Basic credential is the base64 form of "merchantId:servisAnahtari". It
                    // is set once as a default header, so it is sent with every listing,
                    // deactivate and delete request.
                    var auth = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(merchantId + ":" + servisAnahtari));
                    http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", auth);
                    http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("normerex_dev");

                    // 3) Hepsiburada Listing'lerini topla (HBSKU ve MerchantSKU eşleştirmesi için)
                    var processList = new List<Tuple<string, string>>();
                    for (int i = 0; i < allBarcodes.Count; i++)
                    {
                        // NormalizeHbSku gives the same result when applied again, so
                        // re-normalizing the already normalized entries changes nothing.
                        string sku = NormalizeHbSku(allBarcodes[i]);
                        string listingUrl = "https://listing-external.hepsiburada.com/listings/merchantid/" + merchantId + "?merchantSkuList=" + System.Uri.EscapeDataString(sku);

                        try
                        {
                            // The helper retries only when the call throws. An HTTP error status
                            // returns normally and is filtered by IsSuccessStatusCode below.
                            var listResp = await ExecuteWithRetryAsync(http,
                                () => http.GetAsync(listingUrl),
                                "Listing sorgusu",
                                sku
                            );
                            var body = await listResp.Content.ReadAsStringAsync();

                            if (listResp.IsSuccessStatusCode)
                            {
                                var lj = Newtonsoft.Json.Linq.JObject.Parse(body);
                                var listings = lj["listings"] as Newtonsoft.Json.Linq.JArray;
                                // Only the first listing in the response is used. A missing
                                // merchantSku falls back to the queried sku.
                                if (listings != null && listings.Count > 0)
                                {
                                    string hbSku = listings[0]["hepsiburadaSku"] != null ? listings[0]["hepsiburadaSku"].ToString().Trim() : null;
                                    string msSku = listings[0]["merchantSku"] != null ? listings[0]["merchantSku"].ToString().Trim() : sku;
                                    msSku = NormalizeHbSku(msSku);

                                    // Listings without a hepsiburadaSku are skipped, because both
                                    // later URLs need it.
                                    if (!string.IsNullOrWhiteSpace(hbSku))
                                    {
                                        processList.Add(new Tuple<string, string>(hbSku, msSku));
                                    }
                                }
                            }
                        }
                        catch { }
                    }

                    UIThreadHelper.AppendTextSafe(richTextBox1, $"✅ Hepsiburada'dan {processList.Count} ürün bilgisi toplandı.\r\n");

                    // 4) Deaktif et işlemi
                    int deaktifCount = 0;
                    // Every collected item is deactivated before any delete starts. deaktifCount
                    // counts only 2xx responses.
                    for (int i = 0; i < processList.Count; i++)
                    {
                        var item = processList[i];
                        string deactivateUrl = "https://listing-external.hepsiburada.com/listings/merchantid/" + merchantId + "/sku/" + System.Uri.EscapeDataString(item.Item1) + "/deactivate";

                        try
                        {
                            var resp = await ExecuteWithRetryAsync(http,
                                () => http.PostAsync(deactivateUrl, null),
                                "Deaktif etme",
                                item.Item2
                            );
                            if (resp.IsSuccessStatusCode) deaktifCount++;
                        }
                        catch { }
                    }
                    UIThreadHelper.AppendTextSafe(richTextBox1, $"🟠 Toplam satışa kapatılan ürün: {deaktifCount}\r\n");

                    // 5) Sisteme Açık Ürünleri TAMAMEN SİL (DELETE /listings/merchantid/{merchantId}/sku/{sku}/merchantsku/{merchantSku})
                    int silinenCount = 0;
                    for (int i = 0; i < processList.Count; i++)
                    {
                        var item = processList[i];
                        string deleteUrl = "https://listing-external.hepsiburada.com/listings/merchantid/" + merchantId +
                                           "/sku/" + System.Uri.EscapeDataString(item.Item1) +
                                           "/merchantsku/" + System.Uri.EscapeDataString(item.Item2);

                        try
                        {
                            var delResp = await ExecuteWithRetryAsync(http,
                                () => http.DeleteAsync(deleteUrl),
                                "Silme",
                                item.Item2
                            );
                            // A 404 is counted as deleted, so a listing that is already gone still
                            // adds to silinenCount.
                            if (delResp.IsSuccessStatusCode || delResp.StatusCode == System.Net.HttpStatusCode.NotFound)
                            {
                                silinenCount++;
                            }
                        }
                        catch { }
                    }

                    // The first total counts mapped barcodes, duplicates included. It can
                    // therefore be larger than the collected count.
                    UIThreadHelper.AppendTextSafe(richTextBox1,
                        $"\r\n✅ İşlem tamamlandı.\r\n" +
                        $"📋 Toplam ürün: {allBarcodes.Count}\r\n" +
                        $"📦 Toplanan: {processList.Count}\r\n" +
                        $"🟠 Deaktif edilen: {deaktifCount}\r\n" +
                        $"🟣 Silinen: {silinenCount}\r\n" +
                        $"🏁 Tüm işlemler başarıyla tamamlandı.\r\n");
                }
            }
            catch (Exception ex)
            {
                // Database errors and anything else not caught inside the loops end the run here.
                // Only the message is logged, and the summary counts are not printed.
                UIThreadHelper.AppendTextSafe(richTextBox1, "❗ İşlem hatası: " + ex.Message + "\r\n");
            }
        }

        /// <summary>
        /// Calls operation up to maxRetries times and returns the first result that does not throw.
        /// The final exception is rethrown. The http parameter is not used in the body.
        /// </summary>
        private async System.Threading.Tasks.Task<T> ExecuteWithRetryAsync<T>(System.Net.Http.HttpClient http, System.Func<System.Threading.Tasks.Task<T>> operation, string context, string sku, int maxRetries = 5)
        {
            int[] delays = new int[] { 5000, 15000, 60000, 300000 };
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    return await operation();
                }
                catch (Exception)
                {
                    // After the final attempt, the exception is rethrown with no further wait.
                    if (attempt >= maxRetries) throw;
                    // The wait depends on which attempt failed: 1 → 5000 ms, 2 → 15000 ms, 3 →
                    // 60000 ms, 4 and later → 300000 ms. With the default maxRetries of 5
                    // there are at most four waits, and the fifth failure is rethrown.
                    int delayMs = delays[Math.Min(attempt - 1, delays.Length - 1)];
                    // The log shows whole seconds, so a 15000 ms wait appears as "15 sn".
                    UIThreadHelper.AppendTextSafe(richTextBox1, $"⚠️ {context} hatası ({sku}) - {attempt}. deneme başarısız. {delayMs / 1000} sn bekleniyor...\r\n");
                    await System.Threading.Tasks.Task.Delay(delayMs);
                }
            }
            // This line is reached only when maxRetries is below 1, because then the loop body
            // never runs.
            throw new InvalidOperationException("Beklenmeyen retry akışı hatası.");
        }

        // =========================================================
        // PTT AVM MAĞAZALARI İÇİN KUYRUKLU TOPLU GÖNDERİM
        // =========================================================
        private async void toolStripMenuItem19_Click(object sender, EventArgs e)
        {
            try
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "\n[PTT][OTOMATİK] Tüm mağazalar için Kuyruklu gönderim başlatılıyor...\n");

                // TÜM PTT MAĞAZALARINI YÜKLE
                List<ToolStripMenuItem> magazaItems = await LoadPttavmMagazalarAsync();
                // A null or empty store list ends the run before any credential fetch.
                if (magazaItems == null || magazaItems.Count == 0)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[PTT][HATA] Gönderilecek mağaza bulunamadı.\n");
                    return;
                }

                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                    // MAĞAZA BİLGİLERİNİ TEK BİR KEZ ÇEK (KULLANICI ADI, ŞİFRE, MAĞAZA ADI)
                    var pttManager = new Opencart_Pazaryeri_Entegrasyonu.PttavmMagazaManager(new System.Net.Http.HttpClient());
                    var verilerRaw = await pttManager.FetchNonExpiredPttavmMagazaDetailsAsync();
                    var jsonRoot = Newtonsoft.Json.Linq.JObject.Parse(verilerRaw);
                    var magazalarInfoArray = Newtonsoft.Json.Linq.JArray.Parse(jsonRoot["magazalar"].ToString());

                    // OTOMATİK TOPLU KUYRUK OLUŞTUR: (CompositeName, KullaniciAdi, ApiPass, MagazaMetni, Tedarikci, Deneme)
                    System.Collections.Generic.Queue<(string mCompName, string mNick, string mPass, string mText, string tName, int deneme)> islemKuyrugu =
                        new System.Collections.Generic.Queue<(string, string, string, string, string, int)>();

                    foreach (var magazaItem in magazaItems)
                    {
                        string magazaText = magazaItem.Text;
                        // The text is split at the first ", " only. For example, "user1, My Store,
                        // X" gives nickname "user1" and store name "My Store, X". Text without ",
                        // " is skipped.
                        string[] parts = magazaText.Split(new[] { ", " }, 2, StringSplitOptions.None);
                        if (parts.Length < 2) continue;

                        string nickname = parts[0];
                        string magazaAdi = parts[1];
                        string compositeName = "[" + nickname + ", " + magazaAdi + "]";

                        // Mağaza bilgilerini getir
                        var magazaRow = magazalarInfoArray.FirstOrDefault(m =>
                            m["kullanici_adi"]?.ToString() == nickname &&
                            m["magaza_adi"]?.ToString() == magazaAdi);

                        if (magazaRow == null) continue;

                        string nickname2 = magazaRow["kullanici_adi"].ToString();
                        string apiPass = magazaRow["sifre"].ToString();

                        // Each supplier sub-item becomes its own queue entry, starting with deneme
                        // 0. The "Tedarikçi: " prefix is stripped from the supplier name.
                        foreach (ToolStripMenuItem tedarikItem in magazaItem.DropDownItems)
                        {
                            string tedarikciName = tedarikItem.Text.Replace("Tedarikçi: ", "").Trim();
                            islemKuyrugu.Enqueue((compositeName, nickname2, apiPass, magazaText, tedarikciName, 0));
                        }
                    }

                    // KUYRUKTAKİ İŞLEMLERİ TEK TEK ERİT
                    while (islemKuyrugu.Count > 0)
                    {
                        var islem = islemKuyrugu.Dequeue();
                        UIThreadHelper.AppendTextSafe(richTextBox1, $"\n----------------------------------------\n[PTT][SIRADAKİ İŞLEM] Mağaza: {islem.mText} | Tedarikçi: {islem.tName}\n");

                        bool lockHeld = false;
                        // 1. GLOBAL KİLİT AL (TEK-TEK ERİTME GARANTİSİ)
                        await _pttUpdateLock.WaitAsync();
                        lockHeld = true;
                        try
                        {
                            // 1. HER ŞEYDEN ÖNCE: API Şifresi Doğrulaması Yap
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"[PTT][KONTROL] API Şifresi doğrulanıyor...\n");
                            string verifyResult = "";
                            try
                            {
                                // A thrown exception becomes a fixed text that contains none of
                                // the credential keywords below, so it takes the server-failure
                                // path and can be retried.
                                verifyResult = await PttavmMagazaEkle.DogrulamaYapAsync(islem.mNick, islem.mPass);
                            }
                            catch (Exception)
                            {
                                verifyResult = "SUNUCU_BAGLANTI_HATASI";
                            }

                            if (verifyResult != "BAŞARILI")
                            {
                                // A result containing any of these three words, in any case, is
                                // treated as bad credentials or a passive store. The item is
                                // dropped for good and never re-queued.
                                if (verifyResult.IndexOf("Geçersiz", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    verifyResult.IndexOf("kullanıcı", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    verifyResult.IndexOf("şifre", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    UIThreadHelper.AppendTextSafe(richTextBox1, $"[PTT][KALICI İPTAL] API Şifresi Hatalı veya Mağaza Pasif! ({verifyResult}) Kuyruktan silindi.\n");
                                    // Releasing here and clearing the flag stops the finally block
                                    // from releasing a second time. The continue also skips the
                                    // 2-second pause after the try block.
                                    if (lockHeld) { _pttUpdateLock.Release(); lockHeld = false; }
                                    continue; // SONSUZA KADAR SİL, ASLA TEKRAR EKLEME!
                                }
                                else
                                {
                                    UIThreadHelper.AppendTextSafe(richTextBox1, $"[PTT][SİSTEM ÇÖKMESİ] Doğrulama yapılamadı! Sebep: {verifyResult}\n");
                                    throw new InvalidOperationException("PTT_COKTU");
                                }
                            }

                            UIThreadHelper.AppendTextSafe(richTextBox1, $"[PTT][KONTROL OK] Doğrulama başarılı, gönderim başlatılıyor...\n");

                            // Doğrulama başarılı, GÖNDERİMİ BAŞLAT (O Ana Kadar Kullanılan Kilit Tutuluyor)
                            var urunGonder = new PttavmUrunGonder(islem.mCompName, islem.mNick, islem.mPass)
                            {
                                OutputRichTextBox = richTextBox1
                            };
                            await urunGonder.GonderAsync(islem.tName);

                            UIThreadHelper.AppendTextSafe(richTextBox1, $"[PTT][BİTTİ] {islem.tName} işlemi tamamen başarıyla sonlandı.\n");
                        }
                        catch (InvalidOperationException ex) when (ex.Message == "PTT_COKTU")
                        {
                            // Items with deneme 0 or 1 are re-queued. An item can therefore run at
                            // most three times: at deneme 0, 1 and 2. After that it is dropped.
                            if (islem.deneme < 2)
                            {
                                // TEKRAR TEK KUYRUKTAN ÇIKAR VE EN ARKAYA DENEMESİ İÇİN EKLE
                                var tekrarIslem = (islem.mCompName, islem.mNick, islem.mPass, islem.mText, islem.tName, islem.deneme + 1);
                                islemKuyrugu.Enqueue(tekrarIslem);
                                UIThreadHelper.AppendTextSafe(richTextBox1, $"\n[PTT][ERTELEME] İşlem diğer mağazaların bitmesini beklemek üzere sıranın EN ARKASINA alındı! (Erteleme: {islem.deneme + 1}/2)\n");
                            }
                            else
                            {
                                UIThreadHelper.AppendTextSafe(richTextBox1, $"\n[PTT][İPTAL] Bu işlem defalarca denendi ve PTT hep çöktü. Artık tamamen iptal ediliyor.\n");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any other failure, including one from GonderAsync, is logged, and
                            // the item is dropped with no retry.
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"[PTT][BİLİNMEYEN HATA] {islem.mText}/{islem.tName}: {ex.Message}\n");
                        }
                        finally
                        {
                            // KİLİDİ GERİ AÇ (Diğer işlem sırasını rahatça alabilsin)
                            if (lockHeld)
                            {
                                _pttUpdateLock.Release();
                            }
                        }

                        // İşlemler arasında sistem dinlenmesi (2 sn)
                        await System.Threading.Tasks.Task.Delay(2000);
                    }

                    // This message is printed even when some items were dropped or cancelled along
                    // the way.
                    UIThreadHelper.AppendTextSafe(richTextBox1, "\n========================================\n[PTT][GENEL BİTİŞ] Kuyruktaki tüm PTT işlemleri başarıyla tamamlandı!\n========================================\n");
                    }
                    catch (Exception ex)
                    {
                        // This catch covers failures outside the per-item try, such as the
                        // credential fetch or parse, and ends the whole queue.
                        UIThreadHelper.AppendTextSafe(richTextBox1, "[PTT][HATA] " + ex.Message + "\n");
                    }
                });
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Rebuilds two submenus, one after the other, from separate loaders. A null or empty
        /// result shows a disabled placeholder. Exceptions are swallowed, so if the second loader
        /// fails, the first submenu stays filled and the second stays empty.
        /// </summary>
        private async void btnIdefix_Click(object sender, EventArgs e)
        {
            try
            {
                // Closing first means the menu is not open while its items are being replaced.
                if (contextMenuStripIdefix.Visible)
                    contextMenuStripIdefix.Close();

                // 1. URUN GONDER MENUSUNU YUKLE
                idefixUrunGonderToolStripMenuItem.DropDownItems.Clear();
                // The await resumes on the UI thread, so the returned items are added to the menu
                // from that thread.
                var idefixItems = await LoadIdefixMagazalarAndTedarikcilerAsync();
                if (idefixItems == null || idefixItems.Count == 0)
                {
                    var placeholder = new ToolStripMenuItem("(Mağaza bulunamadı)");
                    placeholder.Enabled = false;
                    idefixUrunGonderToolStripMenuItem.DropDownItems.Add(placeholder);
                }
                else
                {
                    for (int i = 0; i < idefixItems.Count; i++)
                        idefixUrunGonderToolStripMenuItem.DropDownItems.Add(idefixItems[i]);
                }

                // 2. STOK FIYAT GUNCELLEME MENUSUNU YUKLE
                idefixStokFiyatToolStripMenuItem.DropDownItems.Clear();
                var manualItems = await LoadIdefixMagazalarAndTedarikciler_ManualUpdateAsync();
                if (manualItems == null || manualItems.Count == 0)
                {
                    var placeholder = new ToolStripMenuItem("(Mağaza bulunamadı)");
                    placeholder.Enabled = false;
                    idefixStokFiyatToolStripMenuItem.DropDownItems.Add(placeholder);
                }
                else
                {
                    for (int i = 0; i < manualItems.Count; i++)
                        idefixStokFiyatToolStripMenuItem.DropDownItems.Add(manualItems[i]);
                }
            }
            catch { }
        }

        /// <summary>
        /// Holds the single open instance of the Idefix store-add form; the field shares its type's
        /// name. The form is created lazily by the click handler below.
        /// </summary>
        private Idefix_magaza_ekle Idefix_magaza_ekle;
        private Ciceksepeti_magaza_ekle Ciceksepeti_magaza_ekle;

        /// <summary>
        /// A new form is created only when none exists or the previous one was closed and disposed.
        /// Otherwise the open form is brought to the front, so at most one instance is shown.
        /// </summary>
        private void idefixMagazaEkleToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (Idefix_magaza_ekle == null || Idefix_magaza_ekle.IsDisposed)
            {
                Idefix_magaza_ekle = new Idefix_magaza_ekle();
                Idefix_magaza_ekle.Show();   // modeless
            }
            else
            {
                Idefix_magaza_ekle.BringToFront();
            }
        }

        /// <summary>
        /// Follows the same steps as the Idefix handler, using the Çiçeksepeti loaders and menu
        /// items, and it also swallows exceptions.
        /// </summary>
        private async void btnCiceksepeti_Click(object sender, EventArgs e)
        {
            try
            {
                if (contextMenuStripCiceksepeti.Visible)
                    contextMenuStripCiceksepeti.Close();

                // 1. URUN GONDER MENUSUNU YUKLE
                ciceksepetiUrunGonderToolStripMenuItem.DropDownItems.Clear();
                var ciceksepetiItems = await LoadCiceksepetiMagazalarAndTedarikcilerAsync();
                if (ciceksepetiItems == null || ciceksepetiItems.Count == 0)
                {
                    var placeholder = new ToolStripMenuItem("(Mağaza bulunamadı)");
                    placeholder.Enabled = false;
                    ciceksepetiUrunGonderToolStripMenuItem.DropDownItems.Add(placeholder);
                }
                else
                {
                    for (int i = 0; i < ciceksepetiItems.Count; i++)
                        ciceksepetiUrunGonderToolStripMenuItem.DropDownItems.Add(ciceksepetiItems[i]);
                }

                // 2. STOK FIYAT GUNCELLEME MENUSUNU YUKLE
                ciceksepetiStokFiyatToolStripMenuItem.DropDownItems.Clear();
                var manualItems = await LoadCiceksepetiMagazalarAndTedarikciler_ManualUpdateAsync();
                if (manualItems == null || manualItems.Count == 0)
                {
                    var placeholder = new ToolStripMenuItem("(Mağaza bulunamadı)");
                    placeholder.Enabled = false;
                    ciceksepetiStokFiyatToolStripMenuItem.DropDownItems.Add(placeholder);
                }
                else
                {
                    for (int i = 0; i < manualItems.Count; i++)
                        ciceksepetiStokFiyatToolStripMenuItem.DropDownItems.Add(manualItems[i]);
                }
            }
            catch { }
        }
        /// <summary>
        /// Follows the same single-instance rule as the Idefix handler, using the
        /// Ciceksepeti_magaza_ekle field.
        /// </summary>
        private void ciceksepetiMagazaEkleToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (Ciceksepeti_magaza_ekle == null || Ciceksepeti_magaza_ekle.IsDisposed)
            {
                Ciceksepeti_magaza_ekle = new Ciceksepeti_magaza_ekle();
                Ciceksepeti_magaza_ekle.Show();   // modeless
            }
            else
            {
                Ciceksepeti_magaza_ekle.BringToFront();
            }
        }


    }
}
