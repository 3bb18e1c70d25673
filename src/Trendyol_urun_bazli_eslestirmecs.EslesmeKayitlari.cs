/*
 * Keeps versioned Trendyol category and attribute matches for supplier products in SQLite, and
 * picks which version a given store should use. SaveNewMatchVersionAsync writes one header row
 * plus its attribute detail rows and variant rows in a single transaction. The read methods
 * rebuild those objects: ReadMatchHeader maps header rows, while ReadVariantSlot and
 * AddVariantSlotParameters mirror each other for the two variant slots. Store-level choice runs
 * through EnsureUsableMatchForStoreAsync. It first asks GetBestMatchForStoreAsync, then falls back
 * to the active version and the store's latest reject reason, and may call
 * PrepareAutomaticTreatmentVersionAsync to build a healing version from the rejected or active
 * match.
 */
#nullable disable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
public partial class Trendyol_urun_bazli_eslestirmecs : Form
{
    /// <summary>
    /// Appends a new version for the supplier and product pair, numbered one past the current
    /// MAX(versiyon). Only a first version with no healing store id is stored as active with status
    /// "ANA". Every other version is stored inactive as "TEDAVI_HAZIR". For example, if V3 already
    /// exists, the new row is V4 with aktif=0, even when healingStoreId is empty.
    /// </summary>
    private async Task<MatchHeader> SaveNewMatchVersionAsync(ProductRecord product, CategoryCandidate category, List<AttributeSelection> selections, List<VariantMatchRow> variants, string healingStoreId, string healingReason, string origin, string overrideTitle, string overrideDescription)
    {
        // Serializes every call that shares this gate, so two saves cannot both read the same MAX
        // and insert the same version number.
        await _versionWriteGate.WaitAsync();
        try
        {
        AppendProductTechnicalLog(product,
            "[EŞLEŞTİRME DB KAYIT BAŞLADI] kategori_id=" + (category == null ? 0 : category.CategoryId) +
            " | özellik_sayısı=" + (selections == null ? 0 : selections.Count) +
            " | varyant_sayısı=" + (variants == null ? 0 : variants.Count) +
            " | tedavi_mağaza_id=" + TruncateDetailedLogText(healingStoreId, 200));

        using (SQLiteConnection conn = OpenTargetConnection())
        {
            await conn.OpenAsync();

            // The MAX read and all inserts share one transaction. If anything throws before
            // Commit, disposing the transaction rolls it back, so no header is left without its
            // detail and variant rows.
            using (SQLiteTransaction tx = conn.BeginTransaction())
            {
                int nextVersion = 1;
                bool hasExisting = false;

                using (SQLiteCommand maxCmd = new SQLiteCommand(@"
SELECT MAX(versiyon) FROM trendyol_urun_eslestirme
WHERE tedarikci=@t AND urun_kodu=@u;", conn, tx))
                {
                    maxCmd.Parameters.AddWithValue("@t", product.KaynakAdi);
                    maxCmd.Parameters.AddWithValue("@u", product.UrunKodu);
                    object obj = await maxCmd.ExecuteScalarAsync();
                    // MAX over zero rows yields NULL, which arrives as DBNull. In that case
                    // nextVersion stays 1 and hasExisting stays false.
                    if (obj != null && obj != DBNull.Value)
                    {
                        hasExisting = true;
                        nextVersion = Convert.ToInt32(obj) + 1;
                    }
                }

                // Becomes true only when no version exists yet and this is not a store-specific
                // healing save. Example: the first save with healingStoreId "" is active; the
                // first save with a store id is not.
                bool initialActive = !hasExisting && string.IsNullOrWhiteSpace(healingStoreId);

                using (SQLiteCommand maxCmd = new SQLiteCommand(@"
INSERT INTO trendyol_urun_eslestirme
(tedarikci,urun_kodu,versiyon,urun_adi,sizin_kategoriniz,trendyol_kategori_id,trendyol_kategori_yolu,
 aktif,tedavi_magaza_id,tedavi_nedeni,durum,origin_code,origin_verified,tedavi_baslik,tedavi_aciklama)
VALUES
(@t,@u,@v,@ua,@sk,@cid,@cp,@aktif,@mid,@neden,@durum,@origin,1,@baslik,@aciklama);", conn, tx))
                {
                    maxCmd.Parameters.AddWithValue("@t", product.KaynakAdi);
                    maxCmd.Parameters.AddWithValue("@u", product.UrunKodu);
                    maxCmd.Parameters.AddWithValue("@v", nextVersion);
                    maxCmd.Parameters.AddWithValue("@ua", product.UrunAdi ?? string.Empty);
                    maxCmd.Parameters.AddWithValue("@sk", product.KategoriYolu ?? string.Empty);
                    maxCmd.Parameters.AddWithValue("@cid", category.CategoryId);
                    maxCmd.Parameters.AddWithValue("@cp", category.FullPath ?? string.Empty);
                    maxCmd.Parameters.AddWithValue("@aktif", initialActive ? 1 : 0);
                    maxCmd.Parameters.AddWithValue("@mid", healingStoreId ?? string.Empty);
                    maxCmd.Parameters.AddWithValue("@neden", healingReason ?? string.Empty);
                    // The status string is derived from the same flag as aktif, so the two columns
                    // always agree for rows written here.
                    maxCmd.Parameters.AddWithValue("@durum", initialActive ? "ANA" : "TEDAVI_HAZIR");
                    maxCmd.Parameters.AddWithValue("@origin", origin ?? string.Empty);
                    maxCmd.Parameters.AddWithValue("@baslik", overrideTitle ?? string.Empty);
                    maxCmd.Parameters.AddWithValue("@aciklama", overrideDescription ?? string.Empty);
                    await maxCmd.ExecuteNonQueryAsync();
                }

                long id;
                // last_insert_rowid is per connection and changes on every insert. It must be read
                // right after the header insert and before any child insert, or the children would
                // link to the wrong id.
                using (SQLiteCommand maxCmd = new SQLiteCommand("SELECT last_insert_rowid();", conn, tx))
                {
                    object obj = await maxCmd.ExecuteScalarAsync();
                    id = Convert.ToInt64(obj);
                }

                // Each selection becomes one detail row tied to the header through eslestirme_id.
                // GetMatchSelectionsAsync reads these rows back in id order, which is the same
                // order as this list.
                foreach (AttributeSelection s in selections)
                {
                    using (SQLiteCommand maxCmd = new SQLiteCommand(@"
INSERT INTO trendyol_urun_eslestirme_detay
(eslestirme_id,attribute_id,attribute_name,required,allow_custom,slicer,varianter,attribute_value_id,attribute_value_name,custom_value)
VALUES(@eid,@aid,@an,@req,@custom,@slicer,@varianter,@vid,@vn,@cv);", conn, tx))
                    {
                        maxCmd.Parameters.AddWithValue("@eid", id);
                        maxCmd.Parameters.AddWithValue("@aid", s.AttributeId);
                        maxCmd.Parameters.AddWithValue("@an", s.AttributeName ?? string.Empty);
                        maxCmd.Parameters.AddWithValue("@req", s.Required ? 1 : 0);
                        maxCmd.Parameters.AddWithValue("@custom", s.AllowCustom ? 1 : 0);
                        maxCmd.Parameters.AddWithValue("@slicer", s.Slicer ? 1 : 0);
                        maxCmd.Parameters.AddWithValue("@varianter", s.Varianter ? 1 : 0);
                        // A missing value id is stored as NULL rather than 0, so the reader can
                        // tell it apart and restore a null ValueId.
                        maxCmd.Parameters.AddWithValue("@vid", s.ValueId.HasValue ? (object)s.ValueId.Value : DBNull.Value);
                        maxCmd.Parameters.AddWithValue("@vn", s.ValueName ?? string.Empty);
                        maxCmd.Parameters.AddWithValue("@cv", s.CustomValue ?? string.Empty);
                        await maxCmd.ExecuteNonQueryAsync();
                    }
                }

                // Each variant row carries the source barcode and two source values, plus up to
                // two attribute slots. A slot that is absent is written with a NULL attribute id.
                foreach (VariantMatchRow row in variants)
                {
                    using (SQLiteCommand maxCmd = new SQLiteCommand(@"
INSERT INTO trendyol_urun_varyant_eslestirme
(eslestirme_id,varyant_barkod,sizin_varyant_1,sizin_varyant_2,
 attribute_1_id,attribute_1_name,value_1_id,value_1_name,custom_1_value,
 attribute_2_id,attribute_2_name,value_2_id,value_2_name,custom_2_value)
VALUES
(@eid,@b,@s1,@s2,@a1,@a1n,@v1,@v1n,@c1,@a2,@a2n,@v2,@v2n,@c2);", conn, tx))
                    {
                        maxCmd.Parameters.AddWithValue("@eid", id);
                        maxCmd.Parameters.AddWithValue("@b", row.Barcode ?? string.Empty);
                        maxCmd.Parameters.AddWithValue("@s1", row.SourceValue1 ?? string.Empty);
                        maxCmd.Parameters.AddWithValue("@s2", row.SourceValue2 ?? string.Empty);
                        AddVariantSlotParameters(maxCmd, "1", row.Slot1);
                        AddVariantSlotParameters(maxCmd, "2", row.Slot2);
                        await maxCmd.ExecuteNonQueryAsync();
                    }
                }

                // Commits only after the header and all child rows are inserted. The completion
                // log line is written after the commit, so it only appears for saved data.
                tx.Commit();

                AppendProductTechnicalLog(product,
                    "[EŞLEŞTİRME DB KAYIT TAMAMLANDI] eşleştirme_id=" + id +
                    " | versiyon=V" + nextVersion +
                    " | durum=" + (initialActive ? "ANA" : "TEDAVI_HAZIR") +
                    " | aktif=" + (initialActive ? 1 : 0));

                // Builds the result from the values just written rather than reading them back.
                // OriginVerified is true because the INSERT always stores the literal 1.
                return new MatchHeader
                {
                    Id = id,
                    Supplier = product.KaynakAdi,
                    ProductCode = product.UrunKodu,
                    Version = nextVersion,
                    CategoryId = category.CategoryId,
                    CategoryPath = category.FullPath,
                    Active = initialActive,
                    HealingStoreId = healingStoreId ?? string.Empty,
                    HealingReason = healingReason ?? string.Empty,
                    Status = initialActive ? "ANA" : "TEDAVI_HAZIR",
                    OriginCode = origin ?? string.Empty,
                    OriginVerified = true,
                    OverrideTitle = overrideTitle ?? string.Empty,
                    OverrideDescription = overrideDescription ?? string.Empty
                };
            }
        }
        }
        finally
        {
            // Released in finally so that a failing insert or open does not leave the gate held
            // and block every later save.
            _versionWriteGate.Release();
        }
    }

    private static void AddVariantSlotParameters(SQLiteCommand cmd, string suffix, AttributeSelection slot)
    {
        cmd.Parameters.AddWithValue("@a" + suffix, slot == null ? (object)DBNull.Value : slot.AttributeId);
        cmd.Parameters.AddWithValue("@a" + suffix + "n", slot == null ? string.Empty : (slot.AttributeName ?? string.Empty));
        cmd.Parameters.AddWithValue("@v" + suffix, slot == null || !slot.ValueId.HasValue ? (object)DBNull.Value : slot.ValueId.Value);
        cmd.Parameters.AddWithValue("@v" + suffix + "n", slot == null ? string.Empty : (slot.ValueName ?? string.Empty));
        cmd.Parameters.AddWithValue("@c" + suffix, slot == null ? string.Empty : (slot.CustomValue ?? string.Empty));
    }

    /// <summary>
    /// Returns the highest-numbered version flagged aktif=1 for the supplier and product, or null
    /// when none exists. If several rows are active, ORDER BY versiyon DESC picks the newest.
    /// </summary>
    private async Task<MatchHeader> GetActiveMatchAsync(string supplier, string productCode)
    {
        using (SQLiteConnection conn = OpenTargetConnection())
        {
            await conn.OpenAsync();

            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT * FROM trendyol_urun_eslestirme
WHERE tedarikci=@t AND urun_kodu=@u AND aktif=1
ORDER BY versiyon DESC LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@t", supplier);
                cmd.Parameters.AddWithValue("@u", productCode);

                using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                {
                    if (await rdr.ReadAsync())
                        return ReadMatchHeader(rdr);
                }
            }
        }

        return null;
    }


    /// <summary>
    /// A candidate must be active, or be a healing version made for this store. It is dropped when
    /// this store rejected that version with a CATEGORY, ATTRIBUTE, TEXT, ORIGIN or FORBIDDEN_WORD
    /// reason, or when its status is RED or starts with IPTAL. The store's own healing version wins
    /// over an active one, then higher versions win. Example: V1 active and V3 healing for store M,
    /// with V3 rejected by M for TEXT, gives V1.
    /// </summary>
    private async Task<MatchHeader> GetBestMatchForStoreAsync(string storeId, string supplier, string productCode)
    {
        using (SQLiteConnection conn = OpenTargetConnection())
        {
            await conn.OpenAsync();

            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT h.*
FROM trendyol_urun_eslestirme h
WHERE h.tedarikci=@t AND h.urun_kodu=@u
  AND (h.aktif=1 OR h.tedavi_magaza_id=@m)
  AND h.versiyon NOT IN
      (SELECT r.versiyon FROM trendyol_magaza_red_gecmisi r
       WHERE r.magaza_id=@m AND r.tedarikci=@t AND r.urun_kodu=@u AND r.versiyon>0
         AND r.reject_type IN ('CATEGORY','ATTRIBUTE','TEXT','ORIGIN','FORBIDDEN_WORD'))
  AND h.durum<>'RED'
  AND h.durum NOT LIKE 'IPTAL%'
ORDER BY CASE WHEN h.tedavi_magaza_id=@m THEN 0 ELSE 1 END,
         h.versiyon DESC
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@m", storeId);
                cmd.Parameters.AddWithValue("@t", supplier);
                cmd.Parameters.AddWithValue("@u", productCode);

                // Only the first row matters because the query already orders by preference and
                // limits the result to one row.
                using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                {
                    if (await rdr.ReadAsync())
                        return ReadMatchHeader(rdr);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Expects a reader positioned on a full header row. Every caller selects * or h.* from
    /// trendyol_urun_eslestirme, so all of the named columns are present.
    /// </summary>
    private MatchHeader ReadMatchHeader(SQLiteDataReader rdr)
    {
        return new MatchHeader
        {
            Id = Convert.ToInt64(rdr["id"]),
            Supplier = SafeString(rdr["tedarikci"]),
            ProductCode = SafeString(rdr["urun_kodu"]),
            Version = Convert.ToInt32(rdr["versiyon"]),
            CategoryId = Convert.ToInt64(rdr["trendyol_kategori_id"]),
            CategoryPath = SafeString(rdr["trendyol_kategori_yolu"]),
            Active = Convert.ToInt32(rdr["aktif"]) == 1,
            HealingStoreId = SafeString(rdr["tedavi_magaza_id"]),
            HealingReason = SafeString(rdr["tedavi_nedeni"]),
            Status = SafeString(rdr["durum"]),
            OriginCode = SafeString(rdr["origin_code"]),
            OriginVerified = Convert.ToInt32(rdr["origin_verified"]) == 1,
            OverrideTitle = SafeString(rdr["tedavi_baslik"]),
            OverrideDescription = SafeString(rdr["tedavi_aciklama"])
        };
    }

    /// <summary>
    /// Loads the detail rows of one header, ordered by id so they come back in insertion order. The
    /// result is empty, not null, when the header has no rows.
    /// </summary>
    private async Task<List<AttributeSelection>> GetMatchSelectionsAsync(long matchId)
    {
        List<AttributeSelection> result = new List<AttributeSelection>();

        using (SQLiteConnection conn = OpenTargetConnection())
        {
            await conn.OpenAsync();

            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT * FROM trendyol_urun_eslestirme_detay
WHERE eslestirme_id=@id ORDER BY id;", conn))
            {
                cmd.Parameters.AddWithValue("@id", matchId);

                using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {
                        // A NULL attribute_value_id becomes a null ValueId, reversing how
                        // SaveNewMatchVersionAsync stored it. The four flags are stored as 0 or 1
                        // integers.
                        result.Add(new AttributeSelection
                        {
                            AttributeId = Convert.ToInt64(rdr["attribute_id"]),
                            AttributeName = SafeString(rdr["attribute_name"]),
                            Required = Convert.ToInt32(rdr["required"]) == 1,
                            AllowCustom = Convert.ToInt32(rdr["allow_custom"]) == 1,
                            Slicer = Convert.ToInt32(rdr["slicer"]) == 1,
                            Varianter = Convert.ToInt32(rdr["varianter"]) == 1,
                            ValueId = rdr["attribute_value_id"] == DBNull.Value ? (long?)null : Convert.ToInt64(rdr["attribute_value_id"]),
                            ValueName = SafeString(rdr["attribute_value_name"]),
                            CustomValue = SafeString(rdr["custom_value"])
                        });
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Loads the variant rows of one header in insertion order. Each row is rebuilt with both slots
    /// read through ReadVariantSlot.
    /// </summary>
    private async Task<List<VariantMatchRow>> GetMatchVariantRowsAsync(long matchId)
    {
        List<VariantMatchRow> result = new List<VariantMatchRow>();

        using (SQLiteConnection conn = OpenTargetConnection())
        {
            await conn.OpenAsync();

            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT * FROM trendyol_urun_varyant_eslestirme
WHERE eslestirme_id=@id ORDER BY id;", conn))
            {
                cmd.Parameters.AddWithValue("@id", matchId);

                using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {
                        result.Add(new VariantMatchRow
                        {
                            Barcode = SafeString(rdr["varyant_barkod"]),
                            SourceValue1 = SafeString(rdr["sizin_varyant_1"]),
                            SourceValue2 = SafeString(rdr["sizin_varyant_2"]),
                            Slot1 = ReadVariantSlot(rdr, "1"),
                            Slot2 = ReadVariantSlot(rdr, "2")
                        });
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// A NULL attribute id in the slot's columns means the slot was saved empty, so null is
    /// returned. Slicer and Varianter are not stored per slot and are set to true here. Required
    /// and AllowCustom keep their defaults.
    /// </summary>
    private AttributeSelection ReadVariantSlot(SQLiteDataReader rdr, string suffix)
    {
        string idColumn = "attribute_" + suffix + "_id";
        if (rdr[idColumn] == DBNull.Value)
            return null;

        return new AttributeSelection
        {
            AttributeId = Convert.ToInt64(rdr[idColumn]),
            AttributeName = SafeString(rdr["attribute_" + suffix + "_name"]),
            ValueId = rdr["value_" + suffix + "_id"] == DBNull.Value ? (long?)null : Convert.ToInt64(rdr["value_" + suffix + "_id"]),
            ValueName = SafeString(rdr["value_" + suffix + "_name"]),
            CustomValue = SafeString(rdr["custom_" + suffix + "_value"]),
            Slicer = true,
            Varianter = true
        };
    }

    /// <summary>
    /// Collects the distinct category ids this store rejected for this product with reject_type
    /// CATEGORY. Rows with a NULL category are skipped. The set is empty when no such rejection
    /// exists.
    /// </summary>
    private async Task<HashSet<long>> GetRejectedCategoryIdsForStoreAsync(string storeId, string supplier, string productCode)
    {
        HashSet<long> result = new HashSet<long>();

        using (SQLiteConnection conn = OpenTargetConnection())
        {
            await conn.OpenAsync();

            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT DISTINCT trendyol_kategori_id
FROM trendyol_magaza_red_gecmisi
WHERE magaza_id=@m AND tedarikci=@t AND urun_kodu=@u
  AND reject_type='CATEGORY'
  AND trendyol_kategori_id IS NOT NULL;", conn))
            {
                cmd.Parameters.AddWithValue("@m", storeId);
                cmd.Parameters.AddWithValue("@t", supplier);
                cmd.Parameters.AddWithValue("@u", productCode);

                using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                        result.Add(Convert.ToInt64(rdr[0]));
                }
            }
        }

        return result;
    }


    /// <summary>
    /// Looks only at the newest rejection row for this exact barcode in this store. The block
    /// applies when that row's normalized reason contains the fixed phrase and the row is at most
    /// three days old. Null arguments are sent as empty strings, and any exception makes the method
    /// report no block.
    /// </summary>
    private async Task<bool> AyniBarkodEngeliAsync(string storeId, string supplier, string productCode, string barcode)
    {
        try
        {
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT reject_info, kayit_tarihi FROM trendyol_magaza_red_gecmisi
WHERE magaza_id=@m AND tedarikci=@t AND urun_kodu=@u AND barkod=@b
ORDER BY id DESC LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", storeId ?? string.Empty);
                    cmd.Parameters.AddWithValue("@t", supplier ?? string.Empty);
                    cmd.Parameters.AddWithValue("@u", productCode ?? string.Empty);
                    cmd.Parameters.AddWithValue("@b", barcode ?? string.Empty);
                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        // No rejection row for the barcode means there is nothing to block.
                        if (!await rdr.ReadAsync()) return false;
                        string reason = NormalizeText(SafeString(rdr[0]));
                        if (!reason.Contains("ayni barkodlu bir urununuz bulundugundan")) return false;
                        DateTime created;
                        // A date that cannot be parsed with the invariant culture is treated as a
                        // current block, so the method returns true instead of false.
                        if (!DateTime.TryParse(SafeString(rdr[1]), CultureInfo.InvariantCulture, DateTimeStyles.None, out created))
                            return true;
                        // Compared with the local clock. A record made two days ago gives true;
                        // one made four days ago gives false.
                        return created > DateTime.Now.AddDays(-3);
                    }
                }
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the reject_info of the newest rejection for the store and product, of any type. When
    /// no row exists the scalar is null, and the result is whatever SafeString gives for null.
    /// </summary>
    private async Task<string> GetLastRejectReasonAsync(string storeId, string supplier, string productCode)
    {
        using (SQLiteConnection conn = OpenTargetConnection())
        {
            await conn.OpenAsync();

            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT reject_info FROM trendyol_magaza_red_gecmisi
WHERE magaza_id=@m AND tedarikci=@t AND urun_kodu=@u
ORDER BY id DESC LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@m", storeId);
                cmd.Parameters.AddWithValue("@t", supplier);
                cmd.Parameters.AddWithValue("@u", productCode);
                return SafeString(await cmd.ExecuteScalarAsync());
            }
        }
    }

    /// <summary>
    /// Takes the newest rejection for the store that names a version above zero and returns that
    /// version's header. It returns null when there is no such rejection or when the header row for
    /// that version does not exist.
    /// </summary>
    private async Task<MatchHeader> GetLastRejectedMatchForStoreAsync(string storeId, string supplier, string productCode)
    {
        using (SQLiteConnection conn = OpenTargetConnection())
        {
            await conn.OpenAsync();
            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT h.*
FROM trendyol_magaza_red_gecmisi r
JOIN trendyol_urun_eslestirme h
  ON h.tedarikci=r.tedarikci AND h.urun_kodu=r.urun_kodu AND h.versiyon=r.versiyon
WHERE r.magaza_id=@m AND r.tedarikci=@t AND r.urun_kodu=@u AND r.versiyon>0
ORDER BY r.id DESC LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@m", storeId);
                cmd.Parameters.AddWithValue("@t", supplier);
                cmd.Parameters.AddWithValue("@u", productCode);
                using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                {
                    if (await rdr.ReadAsync()) return ReadMatchHeader(rdr);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The store's best candidate is used as soon as one exists. Otherwise the active version is
    /// the fallback, and with no active version there is nothing to use. From there the latest
    /// reject reason decides between three results: the active version as is, a healing version
    /// prepared automatically, or null.
    /// </summary>
    private async Task<MatchHeader> EnsureUsableMatchForStoreAsync(TrendyolStoreInfo store, ProductRecord product)
    {
        MatchHeader best = await GetBestMatchForStoreAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu);
        if (best != null) return best;

        MatchHeader active = await GetActiveMatchAsync(product.KaynakAdi, product.UrunKodu);
        if (active == null) return null;

        string reason = await GetLastRejectReasonAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu);
        RejectIssueFlags issues = AnalyzeRejectIssues(reason);

        // Without an automatically healable issue, any of the three manual flags stops the product
        // for this store. If none of them is set, the active version is returned unchanged.
        if (!HasAutomaticallyHealableRejectIssue(issues))
        {
            if (HasRejectIssue(issues, RejectIssueFlags.BrandManual) ||
                HasRejectIssue(issues, RejectIssueFlags.ImageManual) ||
                HasRejectIssue(issues, RejectIssueFlags.RuleManual))
                return null;
            return active;
        }

        // Healing starts from the version this store last rejected when it can be found, and from
        // the active version otherwise. The rejected version number, or 0 when there is none, is
        // passed along with it.
        MatchHeader rejected = await GetLastRejectedMatchForStoreAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu);
        MatchHeader source = rejected ?? active;
        MatchHeader healed = await PrepareAutomaticTreatmentVersionAsync(store, product, reason, issues, source, rejected == null ? 0 : rejected.Version);

        // The manual flags are checked again after healing is prepared. The automatic part is
        // therefore already built, but the product is still withheld while a manual issue remains.
        if (HasRejectIssue(issues, RejectIssueFlags.BrandManual) ||
            HasRejectIssue(issues, RejectIssueFlags.ImageManual) ||
            HasRejectIssue(issues, RejectIssueFlags.RuleManual))
        {
            AppendLog("[REVİZE HAZIR / MANUEL ENGEL] " + store.MagazaAdi + " / " + product.UrunKodu + " / " + FormatRejectIssueFlags(issues) + " otomatik kısım hazırlandı; manuel engel nedeniyle gönderilmeyecek.");
            return null;
        }

        return healed;
    }
}
}
