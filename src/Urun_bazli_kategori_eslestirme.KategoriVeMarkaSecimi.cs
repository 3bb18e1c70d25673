/*
 * Asks an AI chat endpoint, through the application's server, to choose a marketplace category for
 * a product and to read hints from its images. The image calls are guarded by a failure-count
 * circuit breaker. The vision hint from GetVisionHintAsync can feed
 * SelectBestCategoryFromCandidatesAsync, whose prompt also carries the product text and the brand
 * resolved by GetEffectiveBrand from per-store and analysis brand settings. The counters
 * _ustUsteHataSayisi and _gorselAnalizCezaSayaci are form fields shared by every vision call, so
 * the breaker state carries over from product to product. EnsureTargetDatabase builds or migrates
 * the local SQLite schema for mappings, attribute details, variants, settings and rejection
 * records, and the store-listing methods fetch the subscribed store list from the server with the
 * session token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        //sunucu üzerinden ai çekme

private async Task<CategoryDecision> SelectBestCategoryFromCandidatesAsync(
    ProductRecord product,
    VisionHint hint,
    List<CategoryCandidate> candidates)
{
    // Returns null rather than asking the model with nothing to choose from; callers must treat
    // null as "no decision", which is also what any failure below yields.
    if (candidates == null || candidates.Count == 0) return null;

    // Only the first 25 candidates are offered, so the caller's ordering decides which ones the
    // model can see; with a 40-item list, items 26 to 40 are never shown even if one of them fits
    // best.
    var trimmedCandidates = candidates.Take(25).ToList();

    StringBuilder prompt = new StringBuilder();
    // The instructions restrict the model to the listed categories and tell it to ignore
    // decoration details, because the reply is deserialized below without being checked against
    // the candidate list.
    prompt.AppendLine("Aşağıdaki ürün için yalnızca verilen aday kategoriler arasından en uygun olanı seç.");
    prompt.AppendLine("Kategori uydurma. Sadece listedeki kategorilerden birini seç.");
    prompt.AppendLine("Ürünün gerçek nesnesine odaklan. Süsleme detaylarını ana ürün tipi sanma.");
    prompt.AppendLine();
    prompt.AppendLine("ÜRÜN:");
    prompt.AppendLine("Ad: " + CleanText(product.UrunAdi));
    prompt.AppendLine("Kaynak Kategori: " + CleanText(product.KategoriYolu));
    // The description is cleaned first and then passed through LimitText with a limit of 600, so
    // long product texts do not grow the prompt without bound.
    prompt.AppendLine("Açıklama: " + LimitText(CleanDescriptionForAi(product.Aciklama), 600));
    // The brand shown to the model is the effective one after store and analysis settings are
    // applied, which can differ from product.Marka.
    prompt.AppendLine("Marka: " + CleanText(GetEffectiveBrand(product)));
    prompt.AppendLine();

    // Only a null hint drops this section; GetVisionHintAsync returns an empty VisionHint on skips
    // and failures, and that still adds the section with blank values.
    if (hint != null)
    {
        prompt.AppendLine("GÖRSEL ANALİZ:");
        prompt.AppendLine("Ürün Tipi: " + hint.ProductType);
        prompt.AppendLine("Kullanım Tipi: " + hint.UsageType);
        prompt.AppendLine();
    }

    prompt.AppendLine("ADAY KATEGORİLER:");
    foreach (var c in trimmedCandidates)
    {
        // Each candidate line pairs the id with the full path, so the model can echo both back in
        // the CategoryId and CategoryPath keys shown in the example JSON below.
        prompt.AppendLine("ID: " + c.CategoryId + " | Yol: " + c.FullPath);
    }

    prompt.AppendLine();
    prompt.AppendLine("Sadece şu JSON formatında cevap ver:");
    prompt.AppendLine("{\n  \"CategoryId\": 123,\n  \"CategoryPath\": \"Kategori > Alt Kategori\",\n  \"Confidence\": 85,\n  \"Reason\": \"Kısa açıklama\"\n}");

    // The json_object response format and the system message both push the model to return a
    // single JSON object, which the code relies on when it deserializes the message content
    // directly.
    var body = new JObject
    {
        ["model"] = "gpt-4o-mini",
        ["max_tokens"] = 1200,
        ["response_format"] = new JObject { ["type"] = "json_object" },
        ["messages"] = new JArray
        {
            new JObject { ["role"] = "system", ["content"] = "Sen uzman bir kategori sınıflandırıcısın. Çıktın her zaman JSON olmalıdır." },
            new JObject { ["role"] = "user", ["content"] = prompt.ToString() }
        }
    };

    try
    {
        // The call goes through the application's server with a call-type tag and a short
        // description; the product code is sent for tracking, and an empty string is used when
        // product is null.
        var root = await CallOpenAiViaServerAsync(
            "chat/completions",
            "CATEGORY_SELECT", 
            body, 
            product != null ? product.UrunKodu : "", 
            "Aday kategoriler arasından seçim"
        );
        
        // Reads the text of the first choice only. A reply without choices, a reply with an
        // unexpected shape, or content that is not valid JSON for CategoryDecision throws here and
        // is handled by the catch.
        var content = root["choices"][0]["message"]["content"].ToString();
        return JsonConvert.DeserializeObject<CategoryDecision>(content);
    }
    catch (Exception ex)
    {
        // Errors are logged and swallowed, so to the caller a server or parse failure looks the
        // same as having no candidates.
        AppendLog("Kategori seçim sunucu hatası: " + ex.Message);
        return null;
    }   
}

/// <summary>
/// Sends the product's images, plus optional likely category paths and attribute names, to the
/// vision model and returns the parsed hint. Every skip or failure yields a fresh empty VisionHint,
/// so the returned hint itself is never null.
/// </summary>
private async Task<VisionHint> GetVisionHintAsync(ProductRecord p, List<CategoryCandidate> candidates = null, List<string> potentialAttributeNames = null)
{
   VisionHint emptyHint = new VisionHint();
   
    // 🛑 DEVRE KESİCİ KONTROLÜ: Eğer ceza sayacımız 0'dan büyükse API'yi yormuyoruz!
    if (_gorselAnalizCezaSayaci > 0)
    {
        _gorselAnalizCezaSayaci--; // Her ürün için sayacı 1 azalt
        
        // Ekranı doldurmamak için her 100 üründe bir loga bilgi bas (veya ilk girişte)
        if (_gorselAnalizCezaSayaci % 100 == 0 || _gorselAnalizCezaSayaci == 999)
        {
            // Trace: DevreKesiciyiTetikle sets the penalty to 1000. The first skipped product
            // lowers it to 999 and logs. Later logs come at 900, 800 and so on down to 0. Once the
            // counter is 0, calls reach the API again.
            AppendLog(string.Format("[Devre Kesici] Sistem geçici olarak görsel analizi durdurdu. Kalan ceza: {0} ürün.", _gorselAnalizCezaSayaci));
        }
        return emptyHint; // Boş bir ipucu döndür ve fonksiyondan çık
    }

    // With no images there is nothing to analyse. This return touches neither counter, so products
    // without pictures neither reset nor advance the breaker.
    List<string> images = GetVisionImages(p);
    if (images == null || images.Count == 0)
    {
        return emptyHint;
    }

    StringBuilder visionPromptBuilder = new StringBuilder();
    visionPromptBuilder.AppendLine(BuildVisionPrompt(p));
    
    if (candidates != null && candidates.Count > 0)
    {
        visionPromptBuilder.AppendLine("\n### KRİTİK İPUÇLARI ###\nAşağıdaki muhtemel kategorileri de dikkate al:");
        // At most three non-empty candidate paths are included, in the caller's order, as hints to
        // steer the model.
        var topPaths = candidates.Where(c => c != null && !string.IsNullOrWhiteSpace(c.FullPath)).Take(3).Select(c => c.FullPath);
        visionPromptBuilder.AppendLine(string.Join(", ", topPaths));
    }
    if (potentialAttributeNames != null && potentialAttributeNames.Count > 0)
    {
        // Attribute names are listed so the model can look for those answers in the picture; what
        // it returns is whatever VisionHint can deserialize.
        visionPromptBuilder.AppendLine("\nResme bakarken özellikle şu özelliklerin cevaplarını bulmaya çalış:\n" + string.Join(", ", potentialAttributeNames));
    }
    
    string visionPrompt = visionPromptBuilder.ToString();

    JArray contentArray = new JArray();
    // The user message content is an array: one text part followed by one image_url part per
    // image, each with detail set to low, which requests the model's low-resolution image
    // handling.
    contentArray.Add(new JObject { ["type"] = "text", ["text"] = visionPrompt });
    foreach (string imageUrl in images)
    {
        contentArray.Add(new JObject
        {
            ["type"] = "image_url",
            ["image_url"] = new JObject { ["url"] = imageUrl, ["detail"] = "low" }
        });
    }

    JObject body = new JObject
    {
        ["model"] = "gpt-4o-mini",
        ["max_tokens"] = 1500,
        ["response_format"] = new JObject { ["type"] = "json_object" },
        ["messages"] = new JArray
        {
            new JObject { ["role"] = "system", ["content"] = "Görsel analizi yapan ve JSON dönen bir asistan." },
            new JObject { ["role"] = "user", ["content"] = contentArray }
        }
    };

    try
    {
        // ConfigureAwait(false) lets the code after this await, including the counter reset and
        // AppendLog, run on a thread-pool thread. A reply that later fails to parse still resets
        // the failure count, because ParseVisionHintResult catches its own errors.
        JObject root = await CallOpenAiViaServerAsync("chat/completions", "VISION", body, p?.UrunKodu, "Görsel analiz (URL Modu)").ConfigureAwait(false);

        // 🟢 Başarılı bir sonuç geldiyse hata sayacını sıfırla!
        _ustUsteHataSayisi = 0;
        // Burada sadece 1 kez parse ediyoruz
        return ParseVisionHintResult(root);
    }
    catch (Exception ex)
    {
        AppendLog("Görsel analiz API hatası: " + ex.Message);
        // Each failed call advances the breaker; ten failures in a row, with no successful call
        // between them, trip it.
        DevreKesiciyiTetikle();
    }
    
    return emptyHint;
}

// 🟢 YARDIMCI METOT: Cevap JSON'unu görsel ipucuna dönüştürür
private VisionHint ParseVisionHintResult(JObject root)
{
    VisionHint emptyHint = new VisionHint();
    // Every missing piece of the reply yields an empty hint instead of an exception, so
    // reply-shape problems never escape this method.
    if (root == null) return emptyHint;
    
    try
    {
        // Güvenli parse işlemi tamamen burada tek yerde yapılır
        JToken contentToken = root["choices"];
        if (contentToken == null || !contentToken.HasValues) return emptyHint;
        
        // A missing message or content throws here, and the catch below turns that into a log line
        // and an empty hint.
        var content = contentToken[0]["message"]["content"].ToString();
        VisionHint currentHint = JsonConvert.DeserializeObject<VisionHint>(content);
        if (currentHint != null)
        {
            // Null lists from the model are replaced with empty ones so downstream code can
            // iterate them; apart from colours, the other fields are kept as the model sent them.
            currentHint.DetectedColors = currentHint.DetectedColors ?? new List<string>();
            currentHint.CategoryKeywords = currentHint.CategoryKeywords ?? new List<string>();
            currentHint.NegativeKeywords = currentHint.NegativeKeywords ?? new List<string>();

            // The dominant colour and each detected colour are rewritten in place through
            // NormalizeColorToTurkish, so the hint carries colour names in the form that helper
            // returns.
            currentHint.DominantColor = NormalizeColorToTurkish(currentHint.DominantColor);
            for (int i = 0; i < currentHint.DetectedColors.Count; i++)
            {
                currentHint.DetectedColors[i] = NormalizeColorToTurkish(currentHint.DetectedColors[i]);
            }
            return currentHint;
        }
    }
    catch (Exception ex)
    {
        AppendLog("Vision sonucu parse hatası: " + ex.Message);
    }
    return emptyHint;
}

// 🟢 YARDIMCI METOT: Devre Kesiciyi Yönetir
private void DevreKesiciyiTetikle()
{
    // The count spans products; it returns to zero only after a completed vision call or when the
    // breaker trips.
    _ustUsteHataSayisi++; 
    AppendLog(string.Format("[Hata Sayacı] Üst üste hata: {0}/10", _ustUsteHataSayisi));
    
    // On the tenth consecutive failure the penalty is set to 1000 and the failure count cleared.
    // After the penalty runs out, ten fresh failures are needed to trip the breaker again.
    if (_ustUsteHataSayisi >= 10)
    {
        _gorselAnalizCezaSayaci = 1000; 
        _ustUsteHataSayisi = 0; 
        AppendLog("🚨 DEVRE KESİCİ AKTİF! Üst üste 10 görsel işlemi başarısız oldu.");
        AppendLog("🚨 Sonraki 1000 ürün boyunca sistemi ve API'yi yormamak için Görsel Analiz (Vision) YAPILMAYACAK.");
    }
}



        /// <summary>
        /// Creates the database file if needed, upgrades an old mapping table to the versioned
        /// layout, and then makes sure every table, index and settings column exists. Each
        /// statement either uses IF NOT EXISTS or is guarded by ColumnExists, so the method can run
        /// on every start.
        /// </summary>
        private void EnsureTargetDatabase()
        {
            if (!File.Exists(_targetDbPath))
            {
                // CreateFile only makes an empty database file; the tables are created by the
                // statements below.
                SQLiteConnection.CreateFile(_targetDbPath);
            }

            // The connection string requests WAL journaling, under which SQLite lets readers
            // proceed while a writer works, and sets a busy timeout of 15000.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                connection.Open();

                bool tableExists = false;
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name='urun_bazli_kategori_eslestirme';", connection))
                {
                    // ExecuteScalar returns null when no row matches, so a non-null result means
                    // the mapping table already exists.
                    tableExists = cmd.ExecuteScalar() != null;
                }

                if (tableExists)
                {
                    // Sütun yoksa diye kontrol et
                    if (!ColumnExists(connection, "urun_bazli_kategori_eslestirme", "versiyon"))
                    {
                        // The rebuild runs in one transaction. If any step fails, the transaction
                        // is rolled back and the exception rethrown, which leaves the old table as
                        // it was and stops the rest of the setup.
                        using (SQLiteTransaction trans = connection.BeginTransaction())
                        {
                            try
                            {
                                // SQLite cannot change a table's UNIQUE constraint in place, so
                                // the rows are copied into a new table whose key includes
                                // versiyon, and that table is then renamed. Copying id keeps
                                // detail and variant rows pointing at the same parent ids, and
                                // every migrated row gets versiyon 1 from the column default.
                                string migrateSql = @"
                            -- 1. Geçici tabloyu yeni UNIQUE kısıtlaması ve versiyon kolonu ile oluştur
                            CREATE TABLE IF NOT EXISTS urun_bazli_kategori_eslestirme_temp (
                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                platform TEXT NOT NULL,
                                magaza TEXT NOT NULL DEFAULT '',
                                tedarikci TEXT NOT NULL,
                                urun_kodu TEXT NOT NULL,
                                versiyon INTEGER NOT NULL DEFAULT 1,
                                urun_adi TEXT,
                                sizin_kategoriniz TEXT,
                                pazaryeri_kategorisi TEXT,
                                pazaryeri_kategori_tam_yolu TEXT,
                                pazaryeri_kategori_id TEXT,
                                kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),
                                guncelleme_tarihi TEXT DEFAULT (datetime('now','localtime')),
                                UNIQUE (platform, tedarikci, urun_kodu, versiyon)
                            );

                            -- 2. Mevcut verileri yeni tabloya taşı (versiyon otomatik 1 olarak eklenecek)
                            INSERT INTO urun_bazli_kategori_eslestirme_temp 
                            (id, platform, magaza, tedarikci, urun_kodu, urun_adi, sizin_kategoriniz, pazaryeri_kategorisi, pazaryeri_kategori_tam_yolu, pazaryeri_kategori_id, kayit_tarihi, guncelleme_tarihi)
                            SELECT id, platform, magaza, tedarikci, urun_kodu, urun_adi, sizin_kategoriniz, pazaryeri_kategorisi, pazaryeri_kategori_tam_yolu, pazaryeri_kategori_id, kayit_tarihi, guncelleme_tarihi
                            FROM urun_bazli_kategori_eslestirme;

                            -- 3. Eski ve UNIQUE kısıtlaması sorunlu olan tabloyu tamamen sil
                            DROP TABLE urun_bazli_kategori_eslestirme;

                            -- 4. Geçici tablonun adını asıl tablo adı yap
                            ALTER TABLE urun_bazli_kategori_eslestirme_temp RENAME TO urun_bazli_kategori_eslestirme;
                            ";

                                using (SQLiteCommand cmd = new SQLiteCommand(migrateSql, connection, trans))
                                {
                                    cmd.ExecuteNonQuery();
                                }
                                trans.Commit();
                            }
                            catch (Exception)
                            {
                                trans.Rollback();
                                throw;
                            }
                        }
                    }
                }
                // The UNIQUE key lets one platform, supplier and product code hold several
                // versions, with one row per version.
                string mainTableSql = "CREATE TABLE IF NOT EXISTS urun_bazli_kategori_eslestirme (\n            id INTEGER PRIMARY KEY AUTOINCREMENT,\n            platform TEXT NOT NULL,\n            magaza TEXT NOT NULL DEFAULT '',\n            tedarikci TEXT NOT NULL,\n            urun_kodu TEXT NOT NULL,\n            versiyon INTEGER NOT NULL DEFAULT 1,\n            urun_adi TEXT,\n            sizin_kategoriniz TEXT,\n            pazaryeri_kategorisi TEXT,\n            pazaryeri_kategori_tam_yolu TEXT,\n            pazaryeri_kategori_id TEXT,\n            kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),\n            guncelleme_tarihi TEXT DEFAULT (datetime('now','localtime')),\n            UNIQUE (platform, tedarikci, urun_kodu, versiyon));";

                // Attribute rows hang off a mapping id and go away with it through ON DELETE
                // CASCADE, which SQLite applies only when foreign key enforcement is switched on
                // for the connection.
                string detailTableSql = "CREATE TABLE IF NOT EXISTS urun_bazli_kategori_eslestirme_detay (\n            id INTEGER PRIMARY KEY AUTOINCREMENT,\n            eslestirme_id INTEGER NOT NULL,\n            attribute_name TEXT,\n            required TEXT,\n            allow_custom TEXT,\n            custom_value TEXT,\n            attribute_values_name TEXT,\n            attribute_id TEXT,\n            attr_value_id TEXT,\n            is_variant TEXT DEFAULT '0',\n            is_slicer TEXT DEFAULT '0',\n            attribute_order TEXT,\n            FOREIGN KEY (eslestirme_id) REFERENCES urun_bazli_kategori_eslestirme(id) ON DELETE CASCADE);";

                // This index serves lookups by platform, supplier and product code, leaving out
                // the store and version columns.
                string idx1Sql = "CREATE INDEX IF NOT EXISTS idx_ubke_lookup_nomagaza ON urun_bazli_kategori_eslestirme (platform, tedarikci, urun_kodu);";
                string idx2Sql = "CREATE INDEX IF NOT EXISTS idx_ubked_eslestirme ON urun_bazli_kategori_eslestirme_detay (eslestirme_id);";
                // CHECK (id = 1) limits the settings table to a single row.
                string settingsTableSql = "CREATE TABLE IF NOT EXISTS urun_bazli_kategori_eslestirme_ayar (\n            id INTEGER PRIMARY KEY CHECK (id = 1),\n            gorsel_sayisi INTEGER NOT NULL DEFAULT 1,\n            marka_modu TEXT NOT NULL DEFAULT 'Ürünün Orijinal Markası Gitsin',\n            ozel_marka TEXT,\n            paralel_urun_sayisi INTEGER NOT NULL DEFAULT 1,\n            guncelleme_tarihi TEXT DEFAULT (datetime('now','localtime')));";
                // Each variant barcode can appear only once per mapping, enforced by UNIQUE
                // (eslestirme_id, varyant_barkod).
                string varyantTableSql = "CREATE TABLE IF NOT EXISTS urun_bazli_varyant_eslestirme (\n            id INTEGER PRIMARY KEY AUTOINCREMENT,\n            eslestirme_id INTEGER NOT NULL,\n            varyant_barkod TEXT NOT NULL,\n            sizin_varyant_1 TEXT,\n            sizin_varyant_2 TEXT,\n            eslestirilen_varyant_1 TEXT,\n            eslestirilen_varyant_1_id TEXT,\n            eslestirilen_varyant_2 TEXT,\n            eslestirilen_varyant_2_id TEXT,\n            platform_varyant_1_name TEXT,\n            platform_varyant_1_name_id TEXT,\n            platform_varyant_2_name TEXT,\n            platform_varyant_2_name_id TEXT,\n            kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),\n            guncelleme_tarihi TEXT DEFAULT (datetime('now','localtime')),\n            FOREIGN KEY (eslestirme_id) REFERENCES urun_bazli_kategori_eslestirme(id) ON DELETE CASCADE,\n            UNIQUE (eslestirme_id, varyant_barkod)\n        );";
                string varyantIdx1Sql = "CREATE INDEX IF NOT EXISTS idx_ubve_eslestirme_id ON urun_bazli_varyant_eslestirme (eslestirme_id);";
                string varyantIdx2Sql = "CREATE INDEX IF NOT EXISTS idx_ubve_varyant_barkod ON urun_bazli_varyant_eslestirme (varyant_barkod);";
                // Rejection records are unique per store, supplier and product code, while the
                // history table below keeps one row for each version of that same key.
                string redSql = "CREATE TABLE IF NOT EXISTS n11_katalog_redleri (\n            id INTEGER PRIMARY KEY AUTOINCREMENT,\n            magaza_id TEXT NOT NULL,\n            magaza_adi TEXT,\n            tedarikci TEXT NOT NULL,\n            urun_kodu TEXT NOT NULL,\n            n11_product_id TEXT,\n            reject_info TEXT,\n            mudahale_edildi INTEGER DEFAULT 0,\n            kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),\n            UNIQUE (magaza_id, tedarikci, urun_kodu)\n        );";
                // Keyed by supplier and product code, so each product has at most one row holding
                // its replacement barcode and name.
                string surgerySql = "CREATE TABLE IF NOT EXISTS n11_urun_tedavi_verileri (\n            tedarikci TEXT NOT NULL,\n            urun_kodu TEXT NOT NULL,\n            sanal_barkod TEXT,\n            yeni_urun_adi TEXT,\n            guncelleme_tarihi TEXT DEFAULT (datetime('now','localtime')),\n            PRIMARY KEY (tedarikci, urun_kodu)\n        );";

                string atHistorySql = "CREATE TABLE IF NOT EXISTS n11_magaza_red_gecmisi (\n            id INTEGER PRIMARY KEY AUTOINCREMENT,\n            magaza_id TEXT NOT NULL,\n            tedarikci TEXT NOT NULL,\n            urun_kodu TEXT NOT NULL,\n            versiyon INTEGER NOT NULL,\n            reject_info TEXT,\n            kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),\n            UNIQUE (magaza_id, tedarikci, urun_kodu, versiyon)\n        );";

                // These statements run in this order outside any transaction, and each one does
                // nothing when its object already exists.
                using (SQLiteCommand cmd = new SQLiteCommand(mainTableSql, connection)) { cmd.ExecuteNonQuery(); }
                using (SQLiteCommand cmd = new SQLiteCommand(detailTableSql, connection)) { cmd.ExecuteNonQuery(); }
                using (SQLiteCommand cmd = new SQLiteCommand(idx1Sql, connection)) { cmd.ExecuteNonQuery(); }
                using (SQLiteCommand cmd = new SQLiteCommand(idx2Sql, connection)) { cmd.ExecuteNonQuery(); }
                using (SQLiteCommand cmd = new SQLiteCommand(settingsTableSql, connection)) { cmd.ExecuteNonQuery(); }
                using (SQLiteCommand cmd = new SQLiteCommand(varyantTableSql, connection)) { cmd.ExecuteNonQuery(); }
                using (SQLiteCommand cmd = new SQLiteCommand(varyantIdx1Sql, connection)) { cmd.ExecuteNonQuery(); }
                using (SQLiteCommand cmd = new SQLiteCommand(varyantIdx2Sql, connection)) { cmd.ExecuteNonQuery(); }
                using (SQLiteCommand cmd = new SQLiteCommand(redSql, connection)) { cmd.ExecuteNonQuery(); }
                using (SQLiteCommand cmd = new SQLiteCommand(surgerySql, connection)) { cmd.ExecuteNonQuery(); }
                using (SQLiteCommand cmd = new SQLiteCommand(atHistorySql, connection)) { cmd.ExecuteNonQuery(); }

                // Eski veritabanları için ayar tablosuna paralel_urun_sayisi sütunu var mı kontrol et, yoksa ekle
                if (!ColumnExists(connection, "urun_bazli_kategori_eslestirme_ayar", "paralel_urun_sayisi"))
                {
                    // Older settings tables gain the parallel-count column with the same default
                    // of 1 that a new table gets.
                    string addPSacmaSql = "ALTER TABLE urun_bazli_kategori_eslestirme_ayar ADD COLUMN paralel_urun_sayisi INTEGER NOT NULL DEFAULT 1;";
                    using (SQLiteCommand cmd = new SQLiteCommand(addPSacmaSql, connection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                // N11 marka ayarları (N11MarkaAyarDeposu) tabloyu önce kurduysa ayar kaydının yazdığı guncelleme_tarihi sütunu yoktur
                if (!ColumnExists(connection, "urun_bazli_kategori_eslestirme_ayar", "guncelleme_tarihi"))
                    using (SQLiteCommand cmd = new SQLiteCommand("ALTER TABLE urun_bazli_kategori_eslestirme_ayar ADD COLUMN guncelleme_tarihi TEXT;", connection))
                        cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the store's brand setting as a pair (mode, custom brand) from a per-store cache,
        /// reading N11MarkaAyarDeposu only on a cache miss. A blank id returns null without
        /// touching the cache.
        /// </summary>
        private Tuple<string, string> MagazaMarkaAyariGetir(string magazaId)
        {
            if (string.IsNullOrWhiteSpace(magazaId))
            {
                return null;
            }

            Tuple<string, string> ayar;
            // The lock covers only the lookup and the later write, not the read itself, so a slow
            // read does not hold up other threads that use the cache.
            lock (_magazaMarkaOnbellek)
            {
                if (_magazaMarkaOnbellek.TryGetValue(magazaId, out ayar))
                {
                    return ayar;
                }
            }

            try
            {
                ayar = N11MarkaAyarDeposu.Oku(magazaId);
            }
            catch
            {
                // A failed read counts as no setting. The null is then cached like any other
                // result, so later calls for the same id return null without reading again.
                ayar = null;
            }

            lock (_magazaMarkaOnbellek)
            {
                _magazaMarkaOnbellek[magazaId] = ayar;
            }

            return ayar;
        }

        /// <summary>
        /// Chooses the brand for a mode, comparing modes without regard to case. Example:
        /// BrandModeCustom with ozelMarka "  Foo " gives "Foo", and with null gives an empty
        /// string; BrandModeOther gives "Diğer"; any other mode, null included, returns
        /// originalBrand unchanged.
        /// </summary>
        private static string MarkaKipiUygula(string mod, string ozelMarka, string originalBrand)
        {
            if (string.Equals(mod, BrandModeCustom, StringComparison.OrdinalIgnoreCase))
            {
                return ozelMarka == null ? string.Empty : ozelMarka.Trim();
            }

            if (string.Equals(mod, BrandModeOther, StringComparison.OrdinalIgnoreCase))
            {
                return "Diğer";
            }

            return originalBrand;
        }

        private string GetEffectiveBrand(ProductRecord p)
        {
            // The fallback brand is product.Marka trimmed, or an empty string when the product or
            // its brand is null.
            string originalBrand = p != null && p.Marka != null ? p.Marka.Trim() : string.Empty;

            if (_selectedStore != null)
            {
                string kaynakAdi = p == null ? "" : (p.KaynakAdi ?? "");
                // A store-and-source setting with a non-blank mode takes precedence over the
                // analysis-wide settings; it is read directly on each call, not through the cache
                // used by MagazaMarkaAyariGetir.
                Tuple<string, string> ayar = N11MarkaAyarDeposu.Oku(_selectedStore.MagazaId, kaynakAdi);
                if (ayar != null && !string.IsNullOrWhiteSpace(ayar.Item1))
                {
                    return MarkaKipiUygula(ayar.Item1, ayar.Item2, originalBrand);
                }
            }

            // With no analysis settings loaded and no store setting in effect, the product's own
            // trimmed brand is used.
            if (_analysisSettings == null)
            {
                return originalBrand;
            }

            return MarkaKipiUygula(_analysisSettings.BrandMode, _analysisSettings.CustomBrand, originalBrand);
        }

        /// <summary>
        /// Downloads the store list with the session token and returns each entry that has an app
        /// key. Every early exit returns the same empty list, so an empty result can mean no token,
        /// no reply, a false success flag or no stores.
        /// </summary>
        private async Task<List<N11StoreInfo>> GetAllN11StoresAsync()
        {
            List<N11StoreInfo> result = new List<N11StoreInfo>();
            
            string url = "https://www.pazaryeri-sunucu.example/opencart_pazaryeri_entegrasyonu/n11/n11_aboneligi_bitmemis_magazalar.php";
            
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
            {
                return result; // Sunucu Token yoksa boş döner
            }

            // 🛰️ Merkezi listeyi sunucudan doğrudan Token ile iste
            string jsonString = await OturumServisi.TokenluGetirAsync(url, CancellationToken.None);

            if (string.IsNullOrWhiteSpace(jsonString))
            {
                return result; 
            }

            // JObject.Parse throws on a reply that is not JSON, and that exception reaches the
            // caller; only a false or missing success flag becomes an empty list.
            JObject jObj = JObject.Parse(jsonString);
            if (jObj["success"] == null || !jObj["success"].Value<bool>())
            {
                return result;
            }

            JArray magazalarArray = jObj["magazalar"] as JArray;
            if (magazalarArray == null || magazalarArray.Count == 0)
            {
                return result;
            }

            foreach (JToken m in magazalarArray)
            {
                // Fields missing from an entry become empty strings instead of nulls.
                N11StoreInfo s = new N11StoreInfo
                {
                    MagazaAdi = m["magaza_adi"] != null ? m["magaza_adi"].ToString() : "",
                    MagazaId = m["magaza_id"] != null ? m["magaza_id"].ToString() : "",
                    AppKey = m["app_key"] != null ? m["app_key"].ToString() : "",
                    AppSecret = m["app_secret"] != null ? m["app_secret"].ToString() : ""
                };
                // The display text has the form "[name, id]"; for example, name Foo and id 42 give
                // "[Foo, 42]". The filtered overload compares stores by this exact text.
                s.MagazaDisplay = "[" + s.MagazaAdi + ", " + s.MagazaId + "]";

                // Entries with a blank app key are left out of the result.
                if (!string.IsNullOrWhiteSpace(s.AppKey))
                {
                    result.Add(s);
                }
            }

            return result;
        }
        // ============================================================
        // 🆕 FİLTRELİ SÜRÜM: Seçili tedarikçiye bağlı mağazaları getir
        // ============================================================
        private async Task<List<N11StoreInfo>> GetAllN11StoresAsync(string selectedSupplier)
        {
            // Performs the same fetch as the overload above but keeps only the stores assigned to
            // selectedSupplier. A blank supplier, or a supplier with no assigned stores, returns
            // an empty list before any server call.
            List<N11StoreInfo> result = new List<N11StoreInfo>();
            if (string.IsNullOrWhiteSpace(selectedSupplier))
                return result;

            // 🆕 Önce seçili tedarikçiye atanmış mağaza display'ları çek
            HashSet<string> allowedStores = await GetSelectedN11StoreDisplaysForSupplierAsync(selectedSupplier);
            if (allowedStores.Count == 0)
                return result; // Tedarikçiye hiç mağaza atanmamışsa boş dön

            string url = "https://www.pazaryeri-sunucu.example/opencart_pazaryeri_entegrasyonu/n11/n11_aboneligi_bitmemis_magazalar.php";
            
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
            {
                return result; // Sunucu Token yoksa boş döner
            }

            // 🛰️ Merkezi listeyi sunucudan doğrudan Token ile iste
            string jsonString = await OturumServisi.TokenluGetirAsync(url, CancellationToken.None);

            if (string.IsNullOrWhiteSpace(jsonString))
            {
                return result;
            }

            JObject jObj = JObject.Parse(jsonString);
            if (jObj["success"] == null || !jObj["success"].Value<bool>())
            {
                return result;
            }

            JArray magazalarArray = jObj["magazalar"] as JArray;
            if (magazalarArray == null || magazalarArray.Count == 0)
            {
                return result;
            }

            foreach (JToken m in magazalarArray)
            {
                N11StoreInfo s = new N11StoreInfo
                {
                    MagazaAdi = m["magaza_adi"] != null ? m["magaza_adi"].ToString() : "",
                    MagazaId = m["magaza_id"] != null ? m["magaza_id"].ToString() : "",
                    AppKey = m["app_key"] != null ? m["app_key"].ToString() : "",
                    AppSecret = m["app_secret"] != null ? m["app_secret"].ToString() : ""
                };
                s.MagazaDisplay = "[" + s.MagazaAdi + ", " + s.MagazaId + "]";

                // 🆕 Sadece seçili tedarikçiye atanmış mağazaları ekle
                if (!string.IsNullOrWhiteSpace(s.AppKey) && allowedStores.Contains(s.MagazaDisplay))
                {
                    // A store is kept only when it has an app key and its "[name, id]" text is in
                    // the assigned set, so both the name and the id must match the text stored for
                    // the supplier.
                    result.Add(s);
                }
            }

            return result;
        }
    }
}
