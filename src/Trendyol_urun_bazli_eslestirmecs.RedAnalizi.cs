/*
 * Sorts Trendyol reject messages into issue flags by matching fixed phrases against text passed
 * through NormalizeText, then writes one history row per reject type for the store and logs the
 * result. RecordStoreRejectIssuesAsync turns the flags from AnalyzeRejectIssues into type names,
 * and RecordStoreRejectTypesAsync writes them to SQLite and can mark the product version as RED.
 * Store-wide errors are handled differently: MagazaDuzeyiSorun spots them, and
 * MagazaDuzeyiEngelKoy and MagazaDuzeyiEngel keep a timed pause per store in _magazaDuzeyiEngel,
 * locked on itself, instead of rejecting the product. Per-store sales filters are cached in
 * _satisFiltreCache under _satisFiltreCacheLock.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ClientModel;
using System.Data.Common;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using WinSystemColors = System.Drawing.SystemColors;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : System.Windows.Forms.Form
    {
        /// <summary>
        /// Takes flags that were already analysed, often from AnalyzeRejectIssues, and turns them
        /// into reject type names in a fixed order. For example, Category|Attribute gives
        /// ["CATEGORY","ATTRIBUTE"] and a healable result of true.
        /// </summary>
        private async Task RecordStoreRejectIssuesAsync(
            TrendyolStoreInfo store,
            ProductRecord product,
            int version,
            long categoryId,
            long rejectedBrandId,
            string barcode,
            string reason,
            RejectIssueFlags issues)
        {
            // GorselOzellikOgren receives the raw reason on every call, whatever the flags are.
            GorselOzellikOgren(reason);
            // The phrase check runs on normalized text, so the lowercase, dotless literal only
            // matches once the reason has gone through NormalizeText.
            if (NormalizeText(reason).Contains("zorunlu kategori ozellik bilgisi bulunamadi"))
                await KategoriOzellikOnbelleginiEskitAsync(categoryId);
            if (HasRejectIssue(issues, RejectIssueFlags.ForbiddenWord))
            {
                // Only words that the reason names explicitly are stored. A word that appears
                // twice is passed to AddTrendyolForbiddenWordAsync twice, while the log line
                // collapses duplicates without regard to case.
                List<string> forbiddenWords = ExtractExplicitTrendyolForbiddenWords(reason);
                foreach (string forbiddenWord in forbiddenWords)
                    await AddTrendyolForbiddenWordAsync(forbiddenWord, reason);
                if (forbiddenWords.Count > 0)
                    AppendLog("[YASAKLI KELİME HAFIZASI] " + product.UrunKodu + " / " +
                        string.Join(", ", forbiddenWords.Distinct(StringComparer.OrdinalIgnoreCase)));
            }

            // This order matches FormatRejectIssueFlags, so the database types and the log tags
            // read the same way.
            List<string> rejectTypes = new List<string>();
            if (HasRejectIssue(issues, RejectIssueFlags.Category)) rejectTypes.Add("CATEGORY");
            if (HasRejectIssue(issues, RejectIssueFlags.Attribute)) rejectTypes.Add("ATTRIBUTE");
            if (HasRejectIssue(issues, RejectIssueFlags.Origin)) rejectTypes.Add("ORIGIN");
            if (HasRejectIssue(issues, RejectIssueFlags.Text)) rejectTypes.Add("TEXT");
            if (HasRejectIssue(issues, RejectIssueFlags.ForbiddenWord)) rejectTypes.Add("FORBIDDEN_WORD");
            if (HasRejectIssue(issues, RejectIssueFlags.BrandManual)) rejectTypes.Add("BRAND");
            if (HasRejectIssue(issues, RejectIssueFlags.ImageManual)) rejectTypes.Add("IMAGE");
            if (HasRejectIssue(issues, RejectIssueFlags.RuleManual)) rejectTypes.Add("RULE");
            if (HasRejectIssue(issues, RejectIssueFlags.TechnicalRetry)) rejectTypes.Add("TECHNICAL");
            // Covers None or any value that sets no known flag, so at least one history row is
            // always written.
            if (rejectTypes.Count == 0) rejectTypes.Add("TECHNICAL");

            // Healability is decided from the original flags, not from the names, so a TECHNICAL
            // fallback never marks the version as RED.
            await RecordStoreRejectTypesAsync(
                store, product, version, categoryId, rejectedBrandId, barcode, reason,
                rejectTypes, HasAutomaticallyHealableRejectIssue(issues));
        }

        /// <summary>
        /// Runs every insert and the optional status update on one connection, which is disposed
        /// before the log line is written.
        /// </summary>
        private async Task RecordStoreRejectTypesAsync(
            TrendyolStoreInfo store,
            ProductRecord product,
            int version,
            long categoryId,
            long rejectedBrandId,
            string barcode,
            string reason,
            List<string> rejectTypes,
            bool markHealableVersionRejected)
        {
            using (var conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                // Blank entries are dropped and duplicates are collapsed without regard to case,
                // so ["TEXT","text",""] inserts a single TEXT row.
                foreach (string rejectType in rejectTypes.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // INSERT OR IGNORE makes SQLite skip a row that would break a uniqueness
                    // constraint on the table, so the same reject can be recorded twice without an
                    // exception.
                    using (var cmd = new SQLiteCommand(@"
INSERT OR IGNORE INTO trendyol_magaza_red_gecmisi
(magaza_id,tedarikci,urun_kodu,versiyon,trendyol_kategori_id,brand_id,barkod,reject_info,reject_type)
VALUES(@m,@t,@u,@v,@c,@brand,@b,@r,@rt);", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", store.MagazaId);
                        cmd.Parameters.AddWithValue("@t", product.KaynakAdi);
                        cmd.Parameters.AddWithValue("@u", product.UrunKodu);
                        cmd.Parameters.AddWithValue("@v", version);
                        // A category or brand id of zero or less is stored as NULL rather than as
                        // 0.
                        cmd.Parameters.AddWithValue("@c", categoryId > 0 ? (object)categoryId : DBNull.Value);
                        cmd.Parameters.AddWithValue("@brand", rejectedBrandId > 0 ? (object)rejectedBrandId : DBNull.Value);
                        // A null barcode or reason is stored as an empty string.
                        // HasOldIdenticalTechnicalRejectAsync depends on this when it compares
                        // IFNULL(reject_info,'') to a reason that was coalesced the same way.
                        cmd.Parameters.AddWithValue("@b", barcode ?? string.Empty);
                        cmd.Parameters.AddWithValue("@r", reason ?? string.Empty);
                        cmd.Parameters.AddWithValue("@rt", rejectType);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }

                // The status changes only for a positive version whose flags include a healable
                // issue. The WHERE clause limits it to the inactive row whose tedavi_magaza_id is
                // this store, so other stores' rows and active mappings stay as they are.
                if (version > 0
                    && markHealableVersionRejected)
                {
                    using (var cmd = new SQLiteCommand(@"
UPDATE trendyol_urun_eslestirme
SET durum='RED',guncelleme_tarihi=datetime('now','localtime')
WHERE tedarikci=@t AND urun_kodu=@u AND versiyon=@v
  AND aktif=0 AND tedavi_magaza_id=@m;", conn))
                    {
                        cmd.Parameters.AddWithValue("@t", product.KaynakAdi);
                        cmd.Parameters.AddWithValue("@u", product.UrunKodu);
                        cmd.Parameters.AddWithValue("@v", version);
                        cmd.Parameters.AddWithValue("@m", store.MagazaId);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }

            // The reason is shortened to SourceCategoryEvidenceDescriptionLength characters so
            // that a long Trendyol message cannot flood the log.
            AppendLog("[RED] " + store.MagazaAdi + " / " + barcode + " / " +
                string.Join("+", rejectTypes.Distinct(StringComparer.OrdinalIgnoreCase)) + " / " +
                ShortText(reason, SourceCategoryEvidenceDescriptionLength));
        }

        /// <summary>
        /// After this runs, the next SatisFiltreleriniGetirAsync call for any store or supplier
        /// reloads both sets.
        /// </summary>
        private void SatisFiltreCacheTemizle()
        {
            lock (_satisFiltreCacheLock)
                _satisFiltreCache.Clear();
        }

        /// <summary>
        /// Returns the allowed category and brand sets for a store and supplier, cached under the
        /// key "magazaId|tedarikci", with null treated as empty. The lock covers only dictionary
        /// access and not the awaited loads, so two concurrent misses on the same key both load and
        /// the second write wins. The cached HashSet objects are handed out as they are, so callers
        /// must not change them.
        /// </summary>
        private async Task<Tuple<HashSet<string>, HashSet<string>>> SatisFiltreleriniGetirAsync(string magazaId, string tedarikci)
        {
            string anahtar = (magazaId ?? string.Empty) + "|" + (tedarikci ?? string.Empty);
            lock (_satisFiltreCacheLock)
            {
                Tuple<HashSet<string>, HashSet<string>> onbellekte;
                if (_satisFiltreCache.TryGetValue(anahtar, out onbellekte))
                    return onbellekte;
            }
            // ConfigureAwait(false) lets the code after this point, including AppendLog and the
            // cache write, run off the calling thread.
            HashSet<string> kategoriler = await PazaryeriSatisFiltreleri.KategorileriGetirAsync(
                PlatformName, magazaId, tedarikci).ConfigureAwait(false);
            HashSet<string> markalar = await PazaryeriSatisFiltreleri.MarkalariGetirAsync(
                PlatformName, magazaId, tedarikci).ConfigureAwait(false);
            var sonuc = Tuple.Create(kategoriler, markalar);
            // An empty set means that dimension is not filtered. When both sets are empty nothing
            // is logged. Otherwise the line is written on each cache miss, once after every
            // SatisFiltreCacheTemizle call.
            if (kategoriler.Count > 0 || markalar.Count > 0)
                AppendLog("[FİLTRE] Mağaza " + magazaId + " / " + tedarikci + ": " +
                    (kategoriler.Count > 0 ? kategoriler.Count + " kategori izinli" : "kategori filtresi yok") +
                    ", " + (markalar.Count > 0 ? markalar.Count + " marka izinli" : "marka filtresi yok") +
                    " — liste dışındakiler bu mağazaya gönderilmez.");
            lock (_satisFiltreCacheLock)
            {
                _satisFiltreCache[anahtar] = sonuc;
            }
            return sonuc;
        }

        /// <summary>
        /// Counts distinct rejected versions, not rows, so version 3 rejected as CATEGORY and
        /// ATTRIBUTE counts once. Any error, including a failed connection, is reported as 0
        /// rejects.
        /// </summary>
        private async Task<int> GetMagazaRedSayisiAsync(string magazaId, string tedarikci, string urunKodu)
        {
            try
            {
                using (var conn = OpenTargetConnection())
                {
                    await conn.OpenAsync();
                    using (var cmd = new SQLiteCommand("SELECT COUNT(DISTINCT versiyon) FROM " +
                        "trendyol_magaza_red_gecmisi WHERE magaza_id = @m AND tedarikci = @t " +
                        "AND urun_kodu = @u;", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magazaId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@t", tedarikci ?? string.Empty);
                        cmd.Parameters.AddWithValue("@u", urunKodu ?? string.Empty);
                        object sonuc = await cmd.ExecuteScalarAsync();
                        return sonuc == null || sonuc == DBNull.Value ? 0 : Convert.ToInt32(sonuc);
                    }
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns true only when a TECHNICAL row exists for the same store, supplier, product and
        /// barcode, with exactly the same reason text, recorded at least ten minutes ago. Any
        /// failure returns false.
        /// </summary>
        private async Task<bool> HasOldIdenticalTechnicalRejectAsync(
            string magazaId,
            string tedarikci,
            string urunKodu,
            string barkod,
            string sebep)
        {
            try
            {
                using (var conn = OpenTargetConnection())
                {
                    await conn.OpenAsync();
                    // kayit_tarihi is compared against local time minus ten minutes, so the check
                    // only works if rows are stored in local time. A row written five minutes ago
                    // does not count.
                    using (var cmd = new SQLiteCommand(@"
SELECT COUNT(*) FROM trendyol_magaza_red_gecmisi
WHERE magaza_id=@m AND tedarikci=@t AND urun_kodu=@u AND barkod=@b
  AND reject_type='TECHNICAL' AND IFNULL(reject_info,'')=@r
  AND datetime(kayit_tarihi) <= datetime('now','localtime','-10 minutes');", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magazaId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@t", tedarikci ?? string.Empty);
                        cmd.Parameters.AddWithValue("@u", urunKodu ?? string.Empty);
                        cmd.Parameters.AddWithValue("@b", barkod ?? string.Empty);
                        cmd.Parameters.AddWithValue("@r", sebep ?? string.Empty);
                        object sonuc = await cmd.ExecuteScalarAsync();
                        return sonuc != null && sonuc != DBNull.Value && Convert.ToInt64(sonuc) > 0;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a single treatment type to the type names used in the history table.
        /// CategoryOrAttribute becomes CATEGORY when NeedsDifferentCategory says the reason calls
        /// for another category, and ATTRIBUTE otherwise. Unlisted values fall back to TECHNICAL.
        /// </summary>
        private static string GetRejectTypeName(string reason, RejectTreatmentType type)
        {
            switch (type)
            {
                case RejectTreatmentType.CategoryOrAttribute: return NeedsDifferentCategory(reason) ? "CATEGORY" : "ATTRIBUTE";
                case RejectTreatmentType.Origin: return "ORIGIN";
                case RejectTreatmentType.Text: return "TEXT";
                case RejectTreatmentType.ForbiddenWord: return "FORBIDDEN_WORD";
                case RejectTreatmentType.BrandManual: return "BRAND";
                case RejectTreatmentType.ImageManual: return "IMAGE";
                case RejectTreatmentType.RuleManual: return "RULE";
                default: return "TECHNICAL";
            }
        }

        /// <summary>
        /// This and the following Contains helpers expect text that is already normalized, and they
        /// check Turkish and English phrase fragments. A null input becomes an empty string and
        /// returns false.
        /// </summary>
        private static bool ContainsImageReject(string normalizedReason)
        {
            string text = normalizedReason ?? string.Empty;
            return text.Contains("gorseliniz satisa sunulabilmesi")
                || text.Contains("gorseliniz, satisa sunulabilmesi")
                || text.Contains("gorsellerinizdeki sunum bicimi")
                || text.Contains("urunun gorselinde")
                || text.Contains("gorsel linkiyle ilgili")
                || text.Contains("gorsel linki ile ilgili")
                || text.Contains("link acilmiyor")
                || text.Contains("linkin icinde herhangi bir gorsel bulunmuyor")
                || text.Contains("calisan ve icinde gorsel olan bir link")
                || text.Contains("gorsel teknik standart")
                || text.Contains("gorsel kalite kriter")
                || text.Contains("image quality")
                || text.Contains("image url")
                || text.Contains("photo quality");
        }

        private static bool ContainsRuleReject(string normalizedReason)
        {
            string text = normalizedReason ?? string.Empty;
            return text.Contains("satisa uygun olmayan urun tipi")
                || text.Contains("bu urun trendyol platformu satis kurallariyla uyumlu degildir")
                || text.Contains("aykiri urun tipi")
                || text.Contains("prohibited product type");
        }

        private static bool ContainsForbiddenWordReject(string normalizedReason)
        {
            string text = normalizedReason ?? string.Empty;
            return text.Contains("yasakli kelime")
                || text.Contains("forbidden word")
                || text.Contains("banned word")
                || text.Contains("prohibited word");
        }

        private static bool ContainsCategoryMismatchReject(string normalizedReason)
        {
            string text = normalizedReason ?? string.Empty;
            // The first alternative needs both fragments in the same message. Brand phrases such
            // as "bu marka ile giris yapilamamaktadir" are counted as category mismatches here.
            return (text.Contains("urun bilgileriniz") && text.Contains("secilen kategori arasinda tutarsizlik"))
                || text.Contains("kategori arasinda tutarsizlik tespit edilmistir")
                || text.Contains("urunun turune en uygun kategoriyi")
                || text.Contains("kategori ile urun arasinda tutarsizlik")
                || text.Contains("category mismatch")
                || text.Contains("bu marka ile giris yapilamamaktadir")
                || text.Contains("marka bu kategoride kullanilamaz");
        }

        private static bool ContainsAttributeReject(string normalizedReason)
        {
            string text = normalizedReason ?? string.Empty;
            // The bare words "attribute", "varyant" and "variant" match any message that mentions
            // attributes or variants, so Attribute is often set alongside other flags.
            return text.Contains("zorunlu olan ozellik bilgileri eksik")
                || text.Contains("zorunlu ozellik bilgileri")
                || text.Contains("ozellikler sekmesindeki zorunlu alanlari")
                || text.Contains("ozellik bilgisi bulunamadi")
                || text.Contains("kategori ozellik bilgisi")
                || text.Contains("eksik ozellik id")
                || text.Contains("ozellik adi:")
                || text.Contains("guncel katalog verilerini alin")
                || text.Contains("dosya linki gerektiren")
                || text.Contains("ozellik bilgisi gecerli degildir")
                || text.Contains("attribute value")
                || text.Contains("attribute")
                || text.Contains("varyant")
                || text.Contains("variant");
        }

        private static bool ContainsDescriptionPolicyReject(string normalizedReason)
        {
            string text = normalizedReason ?? string.Empty;
            return text.Contains("kisisel iletisim bilgileri")
                || text.Contains("farkli web sitelerine yonlendiren")
                || text.Contains("satis iade kosullarina")
                || text.Contains("satis/iade kosullarina")
                || text.Contains("icerigi sadece urun ozelliklerini yansitacak")
                || text.Contains("contact information")
                || text.Contains("external website")
                || text.Contains("return policy");
        }

        private static bool ContainsBrandMismatchReject(string normalizedReason)
        {
            string text = normalizedReason ?? string.Empty;
            return text.Contains("secilen markasi ile gorsel baslik veya aciklama")
                || text.Contains("marka bilgileri birbiriyle uyusmamaktadir")
                || text.Contains("brand information does not match");
        }

        /// <summary>
        /// Builds a combined flag set, so a reason containing both "yasakli kelime" and "attribute"
        /// gives ForbiddenWord|Attribute. A blank or null reason gives TechnicalRetry straight
        /// away.
        /// </summary>
        private static RejectIssueFlags AnalyzeRejectIssues(string reason)
        {
            string text = NormalizeText(reason);
            if (string.IsNullOrWhiteSpace(text)) return RejectIssueFlags.TechnicalRetry;

            RejectIssueFlags issues = RejectIssueFlags.None;
            if (ContainsForbiddenWordReject(text)) issues |= RejectIssueFlags.ForbiddenWord;
            if (ContainsCategoryMismatchReject(text)) issues |= RejectIssueFlags.Category;
            if (ContainsAttributeReject(text)) issues |= RejectIssueFlags.Attribute;
            // A plain substring test, so any normalized text containing "origin", including words
            // like "original", sets the Origin flag.
            if (text.Contains("mensei") || text.Contains("origin"))
                issues |= RejectIssueFlags.Origin;
            if (ContainsDescriptionPolicyReject(text))
                issues |= RejectIssueFlags.Text;
            if (ContainsBrandMismatchReject(text))
                issues |= RejectIssueFlags.BrandManual;
            if (ContainsImageReject(text))
                issues |= RejectIssueFlags.ImageManual;
            if (ContainsRuleReject(text))
                issues |= RejectIssueFlags.RuleManual;
            // The broad title, description and content words are only a last resort. "baslik cok
            // uzun" becomes Text, but they are ignored when any specific pattern has already
            // matched.
            if (issues == RejectIssueFlags.None && (text.Contains("baslik") || text.Contains("aciklama") || text.Contains("icerik")))
                issues |= RejectIssueFlags.Text;
            // TechnicalRetry is set only when nothing else matched, so this method never returns
            // None.
            if (issues == RejectIssueFlags.None)
                issues = RejectIssueFlags.TechnicalRetry;
            return issues;
        }

        /// <summary>
        /// True only when every bit of issue is present. Passing RejectIssueFlags.None as issue
        /// therefore always returns true.
        /// </summary>
        private static bool HasRejectIssue(RejectIssueFlags issues, RejectIssueFlags issue)
        {
            return (issues & issue) == issue;
        }

        /// <summary>
        /// Category, Attribute, Origin, Text and ForbiddenWord count as healable. Brand, image,
        /// rule and technical flags alone give false.
        /// </summary>
        private static bool HasAutomaticallyHealableRejectIssue(RejectIssueFlags issues)
        {
            return (issues & (RejectIssueFlags.Category | RejectIssueFlags.Attribute
                | RejectIssueFlags.Origin | RejectIssueFlags.Text
                | RejectIssueFlags.ForbiddenWord)) != RejectIssueFlags.None;
        }

        /// <summary>
        /// Image and rule rejects always block. A brand reject blocks only when the marketplace
        /// brand id is unknown (0 or less) or equals manualBrandId. For example, 0 blocks, 777
        /// against manual 777 blocks, and 512 against 777 does not block.
        /// </summary>
        private static bool HasBlockingManualRejectIssue(RejectIssueFlags issues, long marketplaceBrandId, long manualBrandId)
        {
            if (HasRejectIssue(issues, RejectIssueFlags.ImageManual)
                || HasRejectIssue(issues, RejectIssueFlags.RuleManual)) return true;
            if (!HasRejectIssue(issues, RejectIssueFlags.BrandManual)) return false;
            return marketplaceBrandId <= 0 || marketplaceBrandId == manualBrandId;
        }

        /// <summary>
        /// Builds a log label such as "CATEGORY+TEXT" for Category|Text. When no known flag is set,
        /// the label is "TECHNICAL".
        /// </summary>
        private static string FormatRejectIssueFlags(RejectIssueFlags issues)
        {
            List<string> tags = new List<string>();
            if (HasRejectIssue(issues, RejectIssueFlags.Category)) tags.Add("CATEGORY");
            if (HasRejectIssue(issues, RejectIssueFlags.Attribute)) tags.Add("ATTRIBUTE");
            if (HasRejectIssue(issues, RejectIssueFlags.Origin)) tags.Add("ORIGIN");
            if (HasRejectIssue(issues, RejectIssueFlags.Text)) tags.Add("TEXT");
            if (HasRejectIssue(issues, RejectIssueFlags.ForbiddenWord)) tags.Add("FORBIDDEN_WORD");
            if (HasRejectIssue(issues, RejectIssueFlags.BrandManual)) tags.Add("BRAND");
            if (HasRejectIssue(issues, RejectIssueFlags.ImageManual)) tags.Add("IMAGE");
            if (HasRejectIssue(issues, RejectIssueFlags.RuleManual)) tags.Add("RULE");
            if (HasRejectIssue(issues, RejectIssueFlags.TechnicalRetry)) tags.Add("TECHNICAL");
            return tags.Count == 0 ? "TECHNICAL" : string.Join("+", tags);
        }

        // Trendyol'un Cloudflare engel sayfası bir HTML sayfası döndürür;
        // bu yanıt mağaza düzeyi sorun olarak değerlendirilir.
        private static bool CloudflareEngeliMi(string metin)
        {
            // Both conditions are required: "cloudflare" must appear, together with an HTML tag or
            // "Attention Required", ignoring case. A JSON error that only mentions Cloudflare does
            // not count.
            string value = metin ?? string.Empty;
            return value.IndexOf("cloudflare", StringComparison.OrdinalIgnoreCase) >= 0
                && (value.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0
                    || value.IndexOf("Attention Required", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Mağaza düzeyi sorunlar: Trendyol tüm istekleri aynı hatayla reddediyor.
        // Ürüne red yazmak yanlış red üretir (marketplace_unavailable / Cloudflare);
        // mağaza bir süre dinlendirilip kendiliğinden yeniden denenmeli.
        private static string MagazaDuzeyiSorun(string metin, out int sureDakika)
        {
            // The checks run in a fixed order and the first match wins. A Cloudflare page pauses
            // for 15 minutes, the upload limit for 60, a closed marketplace for 360 and repeated
            // create requests for 10. If nothing matches, the method returns null with sureDakika
            // set to 0.
            string value = metin ?? string.Empty;
            sureDakika = 0;
            if (CloudflareEngeliMi(value))
            {
                sureDakika = 15;
                return CloudflareKisaMetin;
            }
            // The English error key and the Turkish panel message are both accepted, since either
            // form can carry the limit error.
            if (value.IndexOf("supplier.level.limit.exceeded", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("ürün yükleme limitiniz dolmuştur", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The pause is 60 minutes.
                sureDakika = 60;
                return "Mağazanın Trendyol ürün yükleme limiti dolmuş. Aktif satış yapmadığınız ürünleri silerek yer açabilirsiniz; yer açılınca gönderim kendiliğinden devam eder.";
            }
            if (value.IndexOf("Marketplace bu mağaza için açık değildir", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                sureDakika = 360;
                return "Trendyol bu mağazada satışı kapatmış (\"Marketplace bu mağaza için açık değildir\"). Mağaza hesabını Trendyol satıcı panelinden kontrol edin.";
            }
            if (value.IndexOf("recurring.product.create.not.allowed", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                sureDakika = 10;
                return "Trendyol kısa sürede tekrarlanan ürün oluşturma isteğini kabul etmedi.";
            }
            return null;
        }

        // Aktif bir gönderim penceresi içinde log gürültüsü/bekleme olmasın diye
        // mağaza engelleri uygulama boyunca bellekte tutulur.
        private void MagazaDuzeyiEngelKoy(TrendyolStoreInfo store, string sorun, int sureDakika)
        {
            // Calling this again for a store that is already paused overwrites the entry and so
            // extends the expiry. The log line is written only for a new or expired pause, so
            // repeated failures during one window log once.
            bool yeni;
            lock (_magazaDuzeyiEngel)
            {
                Tuple<string, DateTime> mevcut;
                yeni = !_magazaDuzeyiEngel.TryGetValue(store.MagazaId, out mevcut) || mevcut.Item2 <= DateTime.Now;
                // Math.Max keeps the pause at one minute or more, so a sureDakika of 0 or less
                // still pauses the store for one minute.
                _magazaDuzeyiEngel[store.MagazaId] = Tuple.Create(sorun, DateTime.Now.AddMinutes(Math.Max(1, sureDakika)));
            }
            if (yeni)
                AppendLog("[MAĞAZA SORUNU] " + store.MagazaAdi + ": " + sorun +
                    " Bu mağazaya " + Math.Max(1, sureDakika) + " dk ürün gönderilmeyecek, sonra kendiliğinden yeniden denenecek; ürünlere red yazılmadı.");
        }

        /// <summary>
        /// Returns the pause message while the store's expiry is still in the future. An expired
        /// entry is removed here when next looked up, so the store is retried with no separate
        /// cleanup step.
        /// </summary>
        private static string MagazaDuzeyiEngel(string magazaId)
        {
            lock (_magazaDuzeyiEngel)
            {
                Tuple<string, DateTime> kayit;
                // A null id is looked up as an empty string. Expiry is compared using local
                // DateTime.Now, the same clock that MagazaDuzeyiEngelKoy uses.
                if (!_magazaDuzeyiEngel.TryGetValue(magazaId ?? string.Empty, out kayit))
                    return null;
                if (kayit.Item2 > DateTime.Now)
                    return kayit.Item1;
                _magazaDuzeyiEngel.Remove(magazaId);
                return null;
            }
        }
    }
}
