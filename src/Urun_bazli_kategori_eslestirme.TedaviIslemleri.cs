/*
 * Reworks N11 listing rejections for one supplier product, and also holds the form's help buttons
 * and Dispose. The two title steps upsert a new product name into n11_urun_tedavi_verileri in the
 * target database, keyed by supplier and product code. GetTedaviVerileriAsync reads that name back
 * together with sanal_barkod. The AI step instead overwrites the description in urun_tablosu of
 * the OpenCart database. Other steps add the product to a local N11 blacklist, delete listed
 * copies recorded in n11_katalog_redleri through each matching store's credentials, and flag those
 * rejection rows as handled.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using FuzzySharp;
using FuzzySharp.Extractor;
using Newtonsoft.Json.Linq;
using OpenAI.Chat;

namespace Opencart_Pazaryeri_Entegrasyonu {
    public partial class Urun_bazli_kategori_eslestirme : Form {
        private async Task EvadeCatalogRequirementAsync(string tedarikci, string urunKodu) {
            // Returns without writing when the product is unknown or its name is blank, so no
            // empty title is stored.
            var product = await GetProductRecordByCodeAsync(tedarikci, urunKodu);
            if (product == null || string.IsNullOrWhiteSpace(product.UrunAdi)) return;

            // Example: name " Kablo " and code X1 give "Kablo - Özel Seri X1".
            string newTitle = product.UrunAdi.Trim() + " - Özel Seri " + urunKodu;
            using (var conn = new SQLiteConnection("Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;")) {
                await conn.OpenAsync();
                // Upsert keyed on (tedarikci, urun_kodu): a repeat call replaces only the name and
                // timestamp, leaving other columns such as sanal_barkod as they were. ON CONFLICT
                // needs a unique index on those two columns.
                using (var cmd = new SQLiteCommand(@"
                    INSERT INTO n11_urun_tedavi_verileri (tedarikci, urun_kodu, yeni_urun_adi, guncelleme_tarihi) 
                    VALUES (@t, @u, @a, datetime('now','localtime'))
                    ON CONFLICT(tedarikci, urun_kodu) DO UPDATE SET yeni_urun_adi = excluded.yeni_urun_adi, guncelleme_tarihi = excluded.guncelleme_tarihi;", conn)) {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@u", urunKodu);
                    cmd.Parameters.AddWithValue("@a", newTitle);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        private async Task AddToBlacklistAsync(string tedarikci, string urunKodu) {
            // A relative path, so the file resolves against the process working directory, apart
            // from _targetDbPath.
            using (var conn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;")) {
                await conn.OpenAsync();

                // TABLO YOKSA OLUŞTUR
                using (var cmd = new SQLiteCommand(@"CREATE TABLE IF NOT EXISTS kara_liste (platform TEXT, magaza TEXT, tedarikci TEXT, urun_kodu TEXT, UNIQUE(platform, magaza, tedarikci, urun_kodu));", conn)) {
                    await cmd.ExecuteNonQueryAsync();
                }

                // Platform is fixed to N11 and magaza to empty, so there is one row per supplier
                // and product regardless of store; the UNIQUE constraint plus OR IGNORE make
                // repeat calls no-ops.
                using (var cmd = new SQLiteCommand(@"INSERT OR IGNORE INTO kara_liste (platform, magaza, tedarikci, urun_kodu) VALUES ('N11', '', @t, @u)", conn)) {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@u", urunKodu);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        private async Task<(string barkod, string ad)> GetTedaviVerileriAsync(string tedarikci, string urunKodu) {
            using (var conn = new SQLiteConnection("Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;")) {
                await conn.OpenAsync();
                // Only the first matching row is read. With no row, both values come back null,
                // while a NULL column yields an empty string because DBNull.ToString returns
                // empty.
                using (var cmd = new SQLiteCommand("SELECT sanal_barkod, yeni_urun_adi FROM n11_urun_tedavi_verileri WHERE tedarikci = @t AND urun_kodu = @u", conn)) {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@u", urunKodu);
                    using (var rdr = await cmd.ExecuteReaderAsync()) {
                        if (await rdr.ReadAsync()) {
                            return (rdr["sanal_barkod"]?.ToString(), rdr["yeni_urun_adi"]?.ToString());
                        }
                    }
                }
            }
            return (null, null);
        }

        private async Task Fix15CharacterTitleAsync(string tedarikci, string urunKodu) {
            var product = await GetProductRecordByCodeAsync(tedarikci, urunKodu);
            // Same guard as the catalog step: nothing is written for an unknown product or a blank
            // name.
            if (product == null || string.IsNullOrWhiteSpace(product.UrunAdi)) return;

            string baseTitle = product.UrunAdi.Trim();
            string newTitle = baseTitle;

            // N11 sadece boşluksuz karakterleri sayar
            if (newTitle.Replace(" ", "").Length < 15) {
                newTitle = baseTitle + " - " + urunKodu; // Başlığın sonuna ürün kodu eklenir
                if (newTitle.Replace(" ", "").Length < 15) {
                    newTitle = newTitle + " Orijinal Garantili Ürün"; // Hala kısaysa cümle eklenir
                }
            }

            // Same upsert as the catalog step, so whichever title step runs last decides the
            // stored name.
            using (var conn = new SQLiteConnection("Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;")) {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(@"
                    INSERT INTO n11_urun_tedavi_verileri (tedarikci, urun_kodu, yeni_urun_adi, guncelleme_tarihi) 
                    VALUES (@t, @u, @a, datetime('now','localtime'))
                    ON CONFLICT(tedarikci, urun_kodu) DO UPDATE SET yeni_urun_adi = excluded.yeni_urun_adi, guncelleme_tarihi = excluded.guncelleme_tarihi;", conn)) {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@u", urunKodu);
                    cmd.Parameters.AddWithValue("@a", newTitle);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        private async Task EnhanceTextWithAiAsync(string tedarikci, string urunKodu) {
            var product = await GetProductRecordByCodeAsync(tedarikci, urunKodu);
            // Only a missing product stops here; a blank name or description still goes into the
            // prompt.
            if (product == null) return;

            string prompt = $@"Aşağıdaki ürün N11 pazaryerinde 'bilgi yetersiz' hatası aldı. Lütfen ürün başlığını ve açıklamasını N11 formatına uygun, detaylı (varsa marka, renk, beden, materyal gibi özellikleri vurgulayarak) ve SEO uyumlu şekilde yeniden yaz. Çıktıda HTML etiketleri KULLANMA, sadece düz ve akıcı metin ver.

Ürün Adı: {product.UrunAdi}
Eski Açıklama: {product.Aciklama}";

            // Chat-completions request body with a single user message; it is sent through
            // CallOpenAiViaServerAsync.
            var payload = new Newtonsoft.Json.Linq.JObject {
                { "model", "gpt-4o-mini" }, 
                { "max_tokens", 1000 }, 
                { "messages", new Newtonsoft.Json.Linq.JArray { new Newtonsoft.Json.Linq.JObject { { "role", "user" }, { "content", prompt } } } }
            };

            var inheritedLease = _currentAiTurnLease.Value;
            // Opens a scope only when none is active on this async flow, so a call made inside
            // ProcessSingleProductAsync runs under the caller's lease; only a lease opened here is
            // closed in finally.
            var lease = inheritedLease == null ? BeginAiTurnScope("TEDAVİ_" + (urunKodu ?? "GENEL")) : null;
            // Failures in the call or in the update are logged by the catch below and not
            // rethrown.
            try {
                // Reads choices[0].message.content; the null-conditional chain turns a missing
                // path into null, which skips the update.
                string yeniAciklama = (await CallOpenAiViaServerAsync("chat/completions", "TEXT_ENHANCE", payload, urunKodu: urunKodu, aciklama: "N11 Açıklama Zenginleştirme"))["choices"]?[0]?["message"]?["content"]?.ToString();

                if (!string.IsNullOrWhiteSpace(yeniAciklama)) {
                    // Writes to the OpenCart database, not _targetDbPath, replacing the
                    // description matched by kaynak_adi and urun_kodu; the title is left as it is.
                    using (var conn = new SQLiteConnection("Data Source=" + _openCartDbPath + ";Version=3;Journal Mode=WAL;")) {
                        await conn.OpenAsync();
                        using (var cmd = new SQLiteCommand("UPDATE urun_tablosu SET aciklama = @a WHERE kaynak_adi = @t AND urun_kodu = @u", conn)) {
                            cmd.Parameters.AddWithValue("@a", yeniAciklama.Trim());
                            cmd.Parameters.AddWithValue("@t", tedarikci);
                            cmd.Parameters.AddWithValue("@u", urunKodu);
                            await cmd.ExecuteNonQueryAsync();
                        }
                    }
                }
            }
            catch (Exception ex) { AppendLog("[AI-HATA] Metin zenginleştirilemedi: " + ex.Message); }
            finally {
                if (lease != null) await EndAiTurnScopeAsync(lease, inheritedLease).ConfigureAwait(false);
            }
        }

        private async Task DeleteRejectedCopiesFromN11Async(string tedarikci, string urunKodu) {
            using (var conn = new SQLiteConnection("Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;")) {
                await conn.OpenAsync();

                // 1. Yuva (Eski) Mağazaları Veritabanından Bul
                using (var cmd = new SQLiteCommand("SELECT magaza_id, n11_product_id FROM n11_katalog_redleri WHERE tedarikci = @t AND urun_kodu = @u AND IFNULL(n11_product_id,'') <> ''", conn)) {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@u", urunKodu);
                    using (var rdr = await cmd.ExecuteReaderAsync()) {
                        // The reader stays open while each delete is awaited, so deletes run one
                        // at a time in row order.
                        while (await rdr.ReadAsync()) {
                            string magazaId = rdr["magaza_id"].ToString();
                            string n11Id = rdr["n11_product_id"].ToString();

                            // 2. İlgili Mağazalara API Üzerinden Silme İsteği Gönder (Zincirleme Temizlik)
                            var matchStore = _storeCache.FirstOrDefault(s => s.MagazaId == magazaId);
                            // Stores match by exact MagazaId string, and a row whose store is not
                            // in _storeCache is skipped without a log line. The log line follows
                            // the delete call without inspecting any result.
                            if (matchStore != null) {
                                await DeleteN11ProductSilentlyAsync(matchStore.AppKey, matchStore.AppSecret, n11Id);
                                AppendLog($"[TEMİZLİK] {matchStore.MagazaAdi} mağazasındaki hatalı eski kopya silindi.");
                            }
                        }
                    }
                }
            }
        }

        private async Task MarkAsHealedAsync(string tedarikci, string urunKodu) {
            using (var conn = new SQLiteConnection("Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;")) {
                await conn.OpenAsync();
                // Flags every rejection row of the product across all stores, not only those whose
                // copies were deleted.
                using (var cmd = new SQLiteCommand("UPDATE n11_katalog_redleri SET mudahale_edildi = 1 WHERE tedarikci = @t AND urun_kodu = @u", conn)) {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@u", urunKodu);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// This and the following buttonN_Click handlers only show fixed help text in an
        /// information box.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Yapay zekaya gönderilecek resim sayısını buradan seçebilirsiniz.\n1 'i seçerseniz maliyet olarak daha düşük harcama yapacaktır daha fazla seçim yapmanız yapay zekanın daha doğru sonuçlar üretmesini sağlayacaktır ancak maliyet performans açısından en iyi seçim 1 'dir.\nN11 'e ürünün kaç resmi varsa hepsi gönderilecektir bu kısım sadece yapay zeka kategori, özellik ve varyant eşleştirmelerinde yapay zekanın analiz edebilmesi için kullanılmaktadır.", "Yapay Zekaya Gönderilecek Resim Sayısı", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void button6_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Bu alandan yapay zeka eşleştirme yaparken markayı ne olarak ayarlamasını isterseniz onu seçin.", "Marka Ayarlaması", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void button7_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Kendi Markamı Yazacağım alanında seçim yaptığınızda bu alana giriş yapabilirsiniz.", "Marka Girişi", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void button8_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Yapay zekanın aynı anda kaç ürün için işlem yapmasını isterseniz seçim yapınız. 10 önerilir işlemleriniz çok daha hızlı tamamlanır.", "Eşleştirme Hızı", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void button9_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Hangi tedarikçinin ürünlerini eşleştirmek isterseniz onu seçin.", "Tedarikçi Seç", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void button10_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Yapay zekanın istediğiniz tedarikçinin ürünlerini eşleştirmeye başlamasını sağlayabilirsiniz.\nTedarikçinin seçili olduğu mağazalar ve kar oranı vs. gibi ayarları yapılı ise direkt olarak eşleştirilen ürünler mağazaya gönderilir.", "Başlat Durdur ve Bakiye takip", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void button12_Click(object sender, EventArgs e)
        {
            MessageBox.Show("1) Eşleştirme Aktarımı:\nDaha önce bir tedarikçinin ürünlerini eşleştirdiyseniz, bu ayarları seçerek yeni eklediğiniz bir mağazaya kolayca aktarabilirsiniz.\n\n2) Tedavi ve Analiz Süreci:\nGönderim yaptığınız mağaza için 'Tedavi Süreci' başlatabilirsiniz. Ürünün mağazaya gitmeme sebebi (yasaklı kelime, kısa ürün adı, eksik kategori veya özellik bilgisi vb.) kapsamlı bir şekilde analiz edilir. Eğer hata düzeltilebilir bir nedenden kaynaklanıyorsa, gerekli onarımlar yapılarak ürünün başarıyla gönderilmesi sağlanır.", "Seçili mağazalara yapılacak işlemler", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void button11_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Üst bölümde seçtiğiniz mağazar için üst bölümde belirtilen işlemleri yapmak için süreç başlatılır.", "Seçili Mağazalara Gönder", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Designer dispose pattern: the components container is released only when disposing is
        /// true, then the base Form cleans up.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
