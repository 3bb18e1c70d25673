/*
 * Handles the N11 side of the product-based category matching form. It wires the filter-settings
 * and matched-items buttons and builds a bottom status strip whose counter is refreshed every 5
 * seconds from two SQLite databases. It also provides a pause gate: KosuyuDuraklatAsync raises
 * _kosuDuraklat and waits until DuraklatmaKapisiAsync reports _kosuDuraklatildi, and
 * KosuyuDevamEttir clears the flag to let the run continue. Variant matching reads the product's
 * variants from the OpenCart database, keeps the N11 variant or slicer attributes, picks an
 * attribute for each variant value and fills a row with the attribute and value IDs. Other helpers
 * read saved rows from the target database or format rows as text.
 */
using FuzzySharp;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        // === Filtre ayarları (N11 tarafı) ===
        // Buton N11-özel filtre ayarları penceresini açıyor.

        private void btnFiltreAyarlari_Click(object sender, EventArgs e)
        {
            // Trendyol ile aynı filtreleme penceresi, N11-özel kategori akışına bağlı (platformId = "N11").
            var frm = new Pazaryeri_filtre_ayarlari("N11");
            // Show is non-modal, and each click creates a new settings window instance.
            frm.Show();
        }

        // ===================== EŞLEŞENLER PENCERESİ + SAYAÇ (N11) =====================

        private void btnEslesenler_Click(object sender, EventArgs e)
        {
            // Merkezi N11 formu tek seferlik açılır; her çağrı aynı akış
            // penceresini öne getirir (tekrar tekrar pencere üretmez).
            if (_eslesenlerFormu == null || _eslesenlerFormu.IsDisposed)
            {
                _eslesenlerFormu = new N11_eslestirme_merkezi();
                _eslesenlerFormu.Show();
                return;
            }
            _eslesenlerFormu.BringToFront();
        }

        // Alt çubuktaki sağ-alt sayaç etiketi: canlı "stoklu / eşleşen / kalan"
        // göstergesi. Şerit burada, çalışma zamanında kurulur.
        // 5 sn'de bir arka planda sorguyla güncellenir.
        private void SayacKur()
        {
            // Makes SayacKur idempotent: a second call returns before a second panel or timer is
            // created.
            if (_sayacTimer != null) return;

            // Girintili panel tarzında sağa-yaslı şerit
            var pnl = new Panel
            {
                Name = "pnlAltDurum",
                Dock = DockStyle.Bottom,
                Height = 26,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(245, 248, 250)
            };
            // The label is moved into the new panel. Docked right with AutoSize, it grows leftward
            // from the strip's right edge, and the 10 px right padding keeps the text off the
            // border.
            this.Controls.Remove(lblSayac);          // Designer'daki sol-alta yaslı konumdan çıkar
            lblSayac.AutoSize = true;
            lblSayac.Dock = DockStyle.Right;
            lblSayac.TextAlign = ContentAlignment.MiddleRight;
            lblSayac.Padding = new Padding(0, 0, 10, 0);
            pnl.Controls.Add(lblSayac);
            this.Controls.Add(pnl);
            // Z-order decides the order in which WinForms lays out docked controls, so this sets
            // where the strip sits among the form's other docked controls.
            pnl.BringToFront();

            // A Windows Forms timer ticks on the UI thread, so the handler's code after its await
            // also runs there. The first tick arrives 5 seconds after Start. Ticks keep firing
            // while an update is still running, and _sayacMesgul is what skips the overlapping
            // ones.
            _sayacTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            _sayacTimer.Tick += async (s, e) => await SayacGuncelleAsync();
            _sayacTimer.Start();
        }

        private async Task SayacGuncelleAsync()
        {
            // The supplier is copied to a local so that both queries and the label text use the
            // same name, even if the field changes during the await.
            string tedarikci = _sayacTedarikci;
            // A blank supplier means there is nothing to count. The busy flag is set and cleared
            // only on the UI thread, so a tick that arrives during a slow query returns here
            // without stacking a second query.
            if (string.IsNullOrWhiteSpace(tedarikci) || _sayacMesgul) return;
            _sayacMesgul = true;
            try
            {
                // Both queries run on a pool thread so the form stays responsive. The continuation
                // comes back on the UI context, where writing lblSayac.Text is allowed.
                var veri = await Task.Run(() =>
                {
                    int stoklu = 0, eslesen = 0;
                    // The relative path resolves against the process working directory. CAST lets
                    // stock stored as text compare numerically: '12' counts, while '0', empty or
                    // non-numeric text cast to 0 and are excluded.
                    using (var con = new System.Data.SQLite.SQLiteConnection(
                        "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                    {
                        con.Open();
                        using (var cmd = new System.Data.SQLite.SQLiteCommand(
                            "SELECT COUNT(*) FROM urun_tablosu WHERE kaynak_adi=@t AND CAST(stok AS INTEGER) > 0;", con))
                        {
                            cmd.Parameters.AddWithValue("@t", tedarikci);
                            stoklu = Convert.ToInt32(cmd.ExecuteScalar());
                        }
                    }
                    // DISTINCT counts each product code once, even when a product has several
                    // matching rows for the supplier.
                    using (var con = new System.Data.SQLite.SQLiteConnection(
                        $"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
                    {
                        con.Open();
                        using (var cmd = new System.Data.SQLite.SQLiteCommand(
                            "SELECT COUNT(DISTINCT urun_kodu) FROM urun_bazli_kategori_eslestirme WHERE tedarikci=@t;", con))
                        {
                            cmd.Parameters.AddWithValue("@t", tedarikci);
                            eslesen = Convert.ToInt32(cmd.ExecuteScalar());
                        }
                    }
                    return Tuple.Create(stoklu, eslesen);
                });
                // Clamped at zero because matched products may no longer be in stock. For example,
                // 500 in stock and 320 matched gives 180 left, while 120 in stock and 130 matched
                // gives 0 instead of -10. N0 adds thousands separators using the current culture.
                int kalan = Math.Max(0, veri.Item1 - veri.Item2);
                lblSayac.Text = $"{tedarikci}:  {veri.Item1:N0} stoklu  •  {veri.Item2:N0} eşleştirildi  •  {kalan:N0} kaldı";
            }
            catch { /* sayaç geçici bir hatada Gönder'i etkilemesin */ }
            finally { _sayacMesgul = false; }
        }

        // === Aktif Koşuyu Duraklat / Devam Ettir ===
        // Aktif koşu bir ürünü bitirince, devam ettirilene (veya durdurulana) kadar bekler.

        // Aktif koşunun bir sonraki ÜRÜN SINIRINDA, _kosuDuraklat kalkana kadar
        // beklemesini sağlar.
        private async Task DuraklatmaKapisiAsync()
        {
            // Fast path: when no pause is requested, the run passes the gate without logging or
            // waiting.
            if (!_kosuDuraklat) return;
            AppendLog("[DURAKLAT] Seçili Mağazalara Gönder çalışıyor — koşu ürün sınırında bekliyor...");
            // Raising this flag tells KosuyuDuraklatAsync that the run has stopped at a product
            // boundary.
            _kosuDuraklatildi = true;
            try
            {
                while (_kosuDuraklat && !_stopRequested) await Task.Delay(500);
            }
            finally { _kosuDuraklatildi = false; }
            // Logged only on a real resume; after a stop request, the run simply leaves the gate.
            if (!_stopRequested) AppendLog("[DEVAM] Gönderim bitti — koşu kaldığı yerden devam ediyor.");
        }

        // Eşleştirme formu: aktif koşuyu duraklat (aktif ürün bitince durur — dokunuş: _kosuDuraklat bayrağı).
        private async Task KosuyuDuraklatAsync()
        {
            // With no run active, nothing is set, so a later run cannot start already paused.
            if (!_isRunning) return;
            _kosuDuraklat = true;
            AppendLog("[DURAKLAT] Koşu duraklatılıyor (işlemekte olduğu ürün bitince)...");
            while (_isRunning && !_kosuDuraklatildi && !_stopRequested) await Task.Delay(200);
        }
        /// <summary>
        /// Clearing the flag lets the gate's 500 ms polling loop exit on its next check.
        /// </summary>
        private void KosuyuDevamEttir() { _kosuDuraklat = false; }

        // Tedarikçi ComboBox'ı DataSource listesinde öğenin TİPİ (örn. "TedarikciSatiri")
        // geliyor, metin değil. ToString()'lerin doğru çalışmasını çözer.
        private static string TedarikciAdi(object o)
        {
            // A TedarikciSatiri yields its Ad, any other object yields its ToString, and null
            // yields null.
            var tr = o as TedarikciSatiri;
            return tr != null ? tr.Ad : (o != null ? o.ToString() : null);
        }

        // === N11'e özel çok varyant eşleştirme yardımcıları ===
        private async Task<List<ProductBasedVariantMatchRow>> GetProductBasedVariantMatchesAsync(long eslestirmeId)
        {
            // Returns every saved variant row for one match ID, ordered by the id column. NULL
            // columns become empty strings, and no rows gives an empty list rather than null.
            var result = new List<ProductBasedVariantMatchRow>();
            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync();
                string sql = @"
SELECT
    varyant_barkod,
    sizin_varyant_1,
    sizin_varyant_2,
    eslestirilen_varyant_1,
    eslestirilen_varyant_1_id,
    eslestirilen_varyant_2,
    eslestirilen_varyant_2_id,
    platform_varyant_1_name,
    platform_varyant_1_name_id,
    platform_varyant_2_name,
    platform_varyant_2_name_id
FROM urun_bazli_varyant_eslestirme
WHERE eslestirme_id = @id
ORDER BY id;";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", eslestirmeId);
                    using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            result.Add(new ProductBasedVariantMatchRow
                            {
                                VaryantBarkod = rdr["varyant_barkod"] != DBNull.Value ? rdr["varyant_barkod"].ToString() : "",
                                SizinVaryant1 = rdr["sizin_varyant_1"] != DBNull.Value ? rdr["sizin_varyant_1"].ToString() : "",
                                SizinVaryant2 = rdr["sizin_varyant_2"] != DBNull.Value ? rdr["sizin_varyant_2"].ToString() : "",
                                EslestirilenVaryant1 = rdr["eslestirilen_varyant_1"] != DBNull.Value ? rdr["eslestirilen_varyant_1"].ToString() : "",
                                EslestirilenVaryant1Id = rdr["eslestirilen_varyant_1_id"] != DBNull.Value ? rdr["eslestirilen_varyant_1_id"].ToString() : "",
                                EslestirilenVaryant2 = rdr["eslestirilen_varyant_2"] != DBNull.Value ? rdr["eslestirilen_varyant_2"].ToString() : "",
                                EslestirilenVaryant2Id = rdr["eslestirilen_varyant_2_id"] != DBNull.Value ? rdr["eslestirilen_varyant_2_id"].ToString() : "",
                                PlatformVaryant1Name = rdr["platform_varyant_1_name"] != DBNull.Value ? rdr["platform_varyant_1_name"].ToString() : "",
                                PlatformVaryant1NameId = rdr["platform_varyant_1_name_id"] != DBNull.Value ? rdr["platform_varyant_1_name_id"].ToString() : "",
                                PlatformVaryant2Name = rdr["platform_varyant_2_name"] != DBNull.Value ? rdr["platform_varyant_2_name"].ToString() : "",
                                PlatformVaryant2NameId = rdr["platform_varyant_2_name_id"] != DBNull.Value ? rdr["platform_varyant_2_name_id"].ToString() : ""
                            });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Unlike the list version, this returns null when no row exists for the barcode. That lets
        /// callers tell a missing row apart from a row with empty fields. LIMIT 1 keeps only the
        /// first row if a barcode is saved more than once.
        /// </summary>
        private async Task<ProductBasedVariantMatchRow> GetProductBasedVariantMatchByBarcodeAsync(long eslestirmeId, string varyantBarkod)
        {
            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync();
                string sql = @"
SELECT
    varyant_barkod,
    sizin_varyant_1,
    sizin_varyant_2,
    eslestirilen_varyant_1,
    eslestirilen_varyant_1_id,
    eslestirilen_varyant_2,
    eslestirilen_varyant_2_id,
    platform_varyant_1_name,
    platform_varyant_1_name_id,
    platform_varyant_2_name,
    platform_varyant_2_name_id
FROM urun_bazli_varyant_eslestirme
WHERE eslestirme_id = @id
  AND varyant_barkod = @vb
LIMIT 1;";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", eslestirmeId);
                    // A null barcode is queried as an empty string.
                    cmd.Parameters.AddWithValue("@vb", varyantBarkod ?? "");
                    using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync())
                        {
                            return new ProductBasedVariantMatchRow
                            {
                                VaryantBarkod = rdr["varyant_barkod"] != DBNull.Value ? rdr["varyant_barkod"].ToString() : "",
                                SizinVaryant1 = rdr["sizin_varyant_1"] != DBNull.Value ? rdr["sizin_varyant_1"].ToString() : "",
                                SizinVaryant2 = rdr["sizin_varyant_2"] != DBNull.Value ? rdr["sizin_varyant_2"].ToString() : "",
                                EslestirilenVaryant1 = rdr["eslestirilen_varyant_1"] != DBNull.Value ? rdr["eslestirilen_varyant_1"].ToString() : "",
                                EslestirilenVaryant1Id = rdr["eslestirilen_varyant_1_id"] != DBNull.Value ? rdr["eslestirilen_varyant_1_id"].ToString() : "",
                                EslestirilenVaryant2 = rdr["eslestirilen_varyant_2"] != DBNull.Value ? rdr["eslestirilen_varyant_2"].ToString() : "",
                                EslestirilenVaryant2Id = rdr["eslestirilen_varyant_2_id"] != DBNull.Value ? rdr["eslestirilen_varyant_2_id"].ToString() : "",
                                PlatformVaryant1Name = rdr["platform_varyant_1_name"] != DBNull.Value ? rdr["platform_varyant_1_name"].ToString() : "",
                                PlatformVaryant1NameId = rdr["platform_varyant_1_name_id"] != DBNull.Value ? rdr["platform_varyant_1_name_id"].ToString() : "",
                                PlatformVaryant2Name = rdr["platform_varyant_2_name"] != DBNull.Value ? rdr["platform_varyant_2_name"].ToString() : "",
                                PlatformVaryant2NameId = rdr["platform_varyant_2_name_id"] != DBNull.Value ? rdr["platform_varyant_2_name_id"].ToString() : ""
                            };
                        }
                    }
                }
            }
            return null;
        }

        private async Task<List<ProductVariantSourceRow>> GetCurrentProductVariantsAsync(ProductRecord product)
        {
            var result = new List<ProductVariantSourceRow>();
            // A null product gives an empty list without opening the database.
            if (product == null) return result;

            // Variants come from the OpenCart database, while saved matches live in _targetDbPath.
            using (var conn = new SQLiteConnection($"Data Source={_openCartDbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync();

                string sql = @"
SELECT varyant_barkod, varyant_degeri_1, varyant_degeri_2
FROM urun_varyantlari
WHERE kaynak_adi = @kaynak
  AND urun_kodu = @urunKodu
ORDER BY varyant_barkod;";

                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@kaynak", product.KaynakAdi ?? "");
                    cmd.Parameters.AddWithValue("@urunKodu", product.UrunKodu ?? "");

                    using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            string varyantBarkod = rdr["varyant_barkod"] != DBNull.Value ? rdr["varyant_barkod"].ToString() : "";
                            // Rows without a barcode are skipped because the barcode is the key
                            // that ties a variant to its saved match row.
                            if (string.IsNullOrWhiteSpace(varyantBarkod))
                                continue;

                            result.Add(new ProductVariantSourceRow
                            {
                                VaryantBarkod = varyantBarkod,
                                VaryantDegeri1 = rdr["varyant_degeri_1"] != DBNull.Value ? rdr["varyant_degeri_1"].ToString() : "",
                                VaryantDegeri2 = rdr["varyant_degeri_2"] != DBNull.Value ? rdr["varyant_degeri_2"].ToString() : ""
                            });
                        }
                    }
                }
            }

            return result;
        }

        private List<N11CategoryAttribute> GetN11VariantableAttributes(List<N11CategoryAttribute> attributes)
        {
            if (attributes == null) return new List<N11CategoryAttribute>();

            // Order matters: FindBestVariantAttributeForValue falls back to the first free
            // attribute, so AttributeOrder and then the name decide that default.
            return attributes
                .Where(x => x != null && (x.IsVariant || x.IsSlicer))
                .OrderBy(x => x.AttributeOrder)
                .ThenBy(x => x.AttributeName)
                .ToList();
        }

        /// <summary>
        /// Chooses an attribute in three passes: name heuristics, then an exact value-list hit,
        /// then the first free attribute. Attributes whose IDs are in usedAttributeIds are skipped,
        /// so both slots of one variant never share an attribute. The set must be non-null. For
        /// example, 'Kırmızı' with free attributes [Beden, Renk] fails the Beden size check, then
        /// matches Renk because the name contains 'renk' and the value is in the colour list.
        /// </summary>
        private N11CategoryAttribute FindBestVariantAttributeForValue(
            string variantValue,
            List<N11CategoryAttribute> candidateAttrs,
            HashSet<string> usedAttributeIds)
        {
            if (candidateAttrs == null || candidateAttrs.Count == 0)
                return null;

            string rawValue = (variantValue ?? "").Trim();
            if (string.IsNullOrWhiteSpace(rawValue))
                return null;

            var freeAttrs = candidateAttrs
                .Where(x => x != null && !usedAttributeIds.Contains(x.AttributeId.ToString()))
                .ToList();

            if (freeAttrs.Count == 0)
                return null;

            string lowerValue = rawValue.ToLowerInvariant();

            // Attributes are tried in candidate order, and the first one whose name rule fits the
            // value wins.
            foreach (var attr in freeAttrs)
            {
                string attrNameLower = (attr.AttributeName ?? "").ToLowerInvariant();

                // Süper basit ilk izin: isimden kaba karar ver
                if (attrNameLower.Contains("renk") && IsProbablyColorValue(lowerValue))
                    return attr;

                if ((attrNameLower.Contains("beden") || attrNameLower.Contains("numara")) && IsProbablySizeValue(lowerValue))
                    return attr;

                if (attrNameLower.Contains("boyut") || attrNameLower.Contains("ölçü") || attrNameLower.Contains("olcu"))
                {
                    if (IsProbablySizeValue(lowerValue))
                        return attr;
                }
            }

            // Değer listesindeki exact eşleşme
            foreach (var attr in freeAttrs)
            {
                if (attr.Values == null) continue;

                bool exact = attr.Values.Any(v => string.Equals((v.Value ?? "").Trim(), rawValue, StringComparison.OrdinalIgnoreCase));
                if (exact)
                    return attr;
            }

            // En son serbest olan ilk attribute
            return freeAttrs.FirstOrDefault();
        }

        private bool IsProbablyColorValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string[] colors = new[]
            {
                "siyah", "beyaz", "mavi", "lacivert", "kırmızı", "kirmizi", "yeşil", "yesil",
                "pembe", "mor", "sarı", "sari", "turuncu", "gri", "füme", "fume", "bej",
                "kahverengi", "bordo", "ekru", "camel", "haki", "antrasit"
            };

            // This is a substring test, so compound values such as 'koyu lacivert' or 'açık mavi'
            // count as colours.
            return colors.Any(x => value.Contains(x));
        }

        private bool IsProbablySizeValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string[] sizes = new[]
            {
                "xxs", "xs", "s", "m", "l", "xl", "xxl", "xxxl",
                "34", "35", "36", "37", "38", "39", "40", "41", "42", "43", "44", "45", "46", "47", "48", "49", "50",
                "standart"
            };

            // Unlike the colour test, this needs whole-value equality: 'm' or '38' match, but
            // 'm/l' or '38-40' do not.
            return sizes.Any(x => string.Equals(value, x, StringComparison.OrdinalIgnoreCase));
        }

        private void FillVariantMatchValue(ProductBasedVariantMatchRow row, int slotNo, N11CategoryAttribute attr, string rawVariantValue)
        {
            if (row == null || attr == null)
                return;

            string rawValue = (rawVariantValue ?? "").Trim();
            string attrId = attr.AttributeId.ToString();
            string attrName = attr.AttributeName ?? "";

            N11AttributeValue matchedValue = null;
            // The value ID is resolved in three tiers, all case-insensitive: exact trimmed text,
            // then a platform value containing the raw text, then raw text containing a platform
            // value. For example, raw 'Koyu Lacivert' with the value 'Lacivert' and no exact hit
            // is resolved in the third tier.
            if (attr.Values != null && attr.Values.Count > 0)
            {
                // Önce tam eşleşme
                matchedValue = attr.Values.FirstOrDefault(v =>
                    string.Equals((v.Value ?? "").Trim(), rawValue, StringComparison.OrdinalIgnoreCase));

                // Sonra içeren/tersi içeren basit eşleşme
                if (matchedValue == null)
                {
                    matchedValue = attr.Values.FirstOrDefault(v =>
                        !string.IsNullOrWhiteSpace(v.Value) &&
                        v.Value.IndexOf(rawValue, StringComparison.OrdinalIgnoreCase) >= 0);
                }

                if (matchedValue == null)
                {
                    matchedValue = attr.Values.FirstOrDefault(v =>
                        !string.IsNullOrWhiteSpace(v.Value) &&
                        rawValue.IndexOf(v.Value, StringComparison.OrdinalIgnoreCase) >= 0);
                }
            }

            // Slot 1 fills the first set of fields, and any other slot number fills the second.
            // The stored matched value is the trimmed raw text, not the platform's value text. Its
            // ID stays empty when no tier finds a value.
            if (slotNo == 1)
            {
                row.PlatformVaryant1Name = attrName;
                row.PlatformVaryant1NameId = attrId;
                row.EslestirilenVaryant1 = rawValue;
                row.EslestirilenVaryant1Id = matchedValue != null ? matchedValue.Id.ToString() : "";
            }
            else
            {
                row.PlatformVaryant2Name = attrName;
                row.PlatformVaryant2NameId = attrId;
                row.EslestirilenVaryant2 = rawValue;
                row.EslestirilenVaryant2Id = matchedValue != null ? matchedValue.Id.ToString() : "";
            }
        }

        /// <summary>
        /// Builds the rows in memory only; nothing is written to the database here. It returns an
        /// empty list when the product has no variants or the category has no variant or slicer
        /// attribute; only the latter is logged.
        /// </summary>
        private async Task<List<ProductBasedVariantMatchRow>> BuildProductBasedVariantMatchesAsync(
            ProductRecord product,
            List<N11CategoryAttribute> attributes)
        {
            var result = new List<ProductBasedVariantMatchRow>();

            var currentVariants = await GetCurrentProductVariantsAsync(product);
            if (currentVariants == null || currentVariants.Count == 0)
                return result;

            var candidateAttrs = GetN11VariantableAttributes(attributes);
            if (candidateAttrs.Count == 0)
            {
                AppendLog("Bu kategoride varyantlanabilir N11 attribute bulunamadı.");
                return result;
            }

            foreach (var variant in currentVariants)
            {
                if (variant == null || string.IsNullOrWhiteSpace(variant.VaryantBarkod))
                    continue;

                var row = new ProductBasedVariantMatchRow
                {
                    VaryantBarkod = variant.VaryantBarkod,
                    SizinVaryant1 = variant.VaryantDegeri1 ?? "",
                    SizinVaryant2 = variant.VaryantDegeri2 ?? ""
                };

                // A fresh set for each variant, so attribute exclusivity applies between the two
                // slots of one variant, not across variants.
                var usedAttributeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                if (!string.IsNullOrWhiteSpace(variant.VaryantDegeri1))
                {
                    // For example, V1 'Siyah' and V2 'M' with attributes Renk and Beden put Renk
                    // in slot 1 and Beden in slot 2. If V2 found only the already-used attribute,
                    // slot 2 stays empty.
                    var attr1 = FindBestVariantAttributeForValue(variant.VaryantDegeri1, candidateAttrs, usedAttributeIds);
                    if (attr1 != null)
                    {
                        FillVariantMatchValue(row, 1, attr1, variant.VaryantDegeri1);
                        usedAttributeIds.Add(attr1.AttributeId.ToString());
                    }
                }

                if (!string.IsNullOrWhiteSpace(variant.VaryantDegeri2))
                {
                    var attr2 = FindBestVariantAttributeForValue(variant.VaryantDegeri2, candidateAttrs, usedAttributeIds);
                    if (attr2 != null)
                    {
                        FillVariantMatchValue(row, 2, attr2, variant.VaryantDegeri2);
                        usedAttributeIds.Add(attr2.AttributeId.ToString());
                    }
                }

                // The row is added even when no attribute was found, so the store's own variant
                // values are still kept.
                result.Add(row);
            }

            return result;
        }

        private string BuildVariantMatchResultText(List<ProductBasedVariantMatchRow> rows)
        {
            // Null or empty input gives a fixed message instead of an empty string.
            if (rows == null || rows.Count == 0)
                return "Varyant eşleştirmesi yok.";

            var sb = new StringBuilder();

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // Numbering is 1-based, and each row takes three lines: the barcode, then slot 1
                // and slot 2 as own value -> attribute / value / ID.
                sb.AppendLine((i + 1).ToString() + ". Barkod: " + row.VaryantBarkod);
                sb.AppendLine("   Sizin V1: " + row.SizinVaryant1 + "  ->  " + row.PlatformVaryant1Name + " / " + row.EslestirilenVaryant1 + " / ID=" + row.EslestirilenVaryant1Id);
                sb.AppendLine("   Sizin V2: " + row.SizinVaryant2 + "  ->  " + row.PlatformVaryant2Name + " / " + row.EslestirilenVaryant2 + " / ID=" + row.EslestirilenVaryant2Id);
            }

            // Trim drops the trailing newline left by the last AppendLine.
            return sb.ToString().Trim();
        }
    }
}
