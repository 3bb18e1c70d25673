/*
 * Promotes an inactive treatment version of a product match to the active main match once every
 * barcode successfully sent for it shows as approved in a store.
 * TryPromoteApprovedTreatmentVersionsAsync loads the candidate rows for a supplier and store. It
 * gets each candidate's sent barcodes from GetSuccessfulSentBarcodesAsync and checks them against
 * a supplied snapshot or stored marketplace state, then hands approved candidates to
 * PromoteTreatmentVersionAsync. Promotion runs under _versionWriteGate inside one transaction.
 * Small JToken helpers read text, numbers and booleans leniently and fall back to empty, zero or
 * false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
	public partial class Trendyol_urun_bazli_eslestirmecs : Form
	{
        /// <summary>
        /// Status of a manually corrected main match; while an active row for a product carries it,
        /// PromoteTreatmentVersionAsync leaves that product unchanged.
        /// </summary>
        public const string ElleDuzeltmeDurumu = "ANA_ELLE";
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// A missing token or JSON null gives an empty string. Non-string tokens are serialized
        /// compactly and stripped of surrounding quotes, so the number 12 becomes "12" and true
        /// becomes "true".
        /// </summary>
        private static string TokenText(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return string.Empty;

            if (token.Type != JTokenType.String)
                return token.ToString(Newtonsoft.Json.Formatting.None).Trim('"');

            return token.Value<string>();
        }

        private static long ReadLongToken(JToken token)
        {
            long value;
            // NumberStyles.Any with the invariant culture accepts padding and thousands
            // separators, so " 1,234 " gives 1234; unparsable or out-of-range text gives 0, the
            // same as a real zero.
            return long.TryParse(TokenText(token), NumberStyles.Any, CultureInfo.InvariantCulture, out value)
                ? value
                : 0L;
        }

        private static int ReadIntToken(JToken token)
        {
            int value;
            // Same rules as ReadLongToken, so any value outside the int range also comes back as
            // 0.
            return int.TryParse(TokenText(token), NumberStyles.Any, CultureInfo.InvariantCulture, out value)
                ? value
                : 0;
        }

        private static bool ReadBoolToken(JToken token)
        {
            bool value;
            // Only "true" or "false" in any letter case parse, so a numeric 1 or the text "yes"
            // reads as false.
            return bool.TryParse(TokenText(token), out value) && value;
        }

        private static string ShortText(string value, int max)
        {
            // Line breaks become spaces before the length check. Text longer than max is cut and
            // gets "...", so the result can be max+3 characters long: "abcdefg" with max 5 gives
            // "abcde...".
            string normalized = (value ?? string.Empty)
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();

            return normalized.Length <= max
                ? normalized
                : normalized.Substring(0, max) + "...";
        }

        private async Task TryPromoteApprovedTreatmentVersionsAsync(
            TrendyolStoreInfo store,
            string supplier,
            StoreProductSnapshot snapshot)
        {
            // Candidates are read fully and this connection is closed before the per-candidate
            // work, which opens connections of its own.
            List<MatchHeader> candidates = new List<MatchHeader>();

            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                // Only inactive rows in treatment states qualify. Ascending version order means
                // that if V2 and V3 are both approved, V2 is promoted first and V3 then passes the
                // version check and replaces it.
                using (SQLiteCommand cmd = new SQLiteCommand(
                    @"
SELECT * FROM trendyol_urun_eslestirme
WHERE tedarikci=@t AND tedavi_magaza_id=@m AND aktif=0
  AND durum IN ('TEDAVI_HAZIR','TEDAVI_GONDERILDI','BATCH_SUCCESS')
ORDER BY versiyon;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", supplier);
                    cmd.Parameters.AddWithValue("@m", store.MagazaId);
                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                            candidates.Add(ReadMatchHeader(rdr));
                    }
                }
            }

            foreach (MatchHeader candidate in candidates)
            {
                List<string> sentBarcodes = await GetSuccessfulSentBarcodesAsync(
                    store.MagazaId,
                    supplier,
                    candidate.Id);
                // Without this skip, a version with no successful sends would pass the loop below
                // and count as all approved.
                if (sentBarcodes.Count == 0) continue;

                bool allApproved = true;
                // A snapshot is checked in memory; without one, stored state is read per barcode
                // over one shared connection.
                if (snapshot != null)
                {
                    foreach (string barcode in sentBarcodes)
                    {
                        MarketplaceProductState state = snapshot.Find(barcode);
                        // A barcode missing from the snapshot counts as not approved, and the
                        // first failure ends the check for this candidate.
                        if (state == null || !state.IsApproved)
                        {
                            allApproved = false;
                            break;
                        }
                    }
                }
                else
                {
                    using (SQLiteConnection conn = OpenTargetConnection())
                    {
                        await conn.OpenAsync();
                        foreach (string barcode in sentBarcodes)
                        {
                            MarketplaceProductState state = await GetStoredMarketplaceProductStateAsync(
                                conn,
                                store.MagazaId,
                                barcode);
                            if (state == null || !state.IsApproved)
                            {
                                allApproved = false;
                                break;
                            }
                        }
                    }
                }

                if (allApproved)
                {
                    // The log line is written only after the call returns. It is also written when
                    // that call skips the promotion because of an equal or higher active version
                    // or a manually corrected row.
                    await PromoteTreatmentVersionAsync(candidate);
                    AppendLog("[VERSİYON ONAY] " + candidate.ProductCode +
                        " V" + candidate.Version + " " + store.MagazaAdi +
                        " mağazasında approved görüldü; yeni ANA eşleştirme oldu.");
                }
            }
        }

        /// <summary>
        /// Returns the distinct barcodes sent successfully for one match in one store; a NULL
        /// operation counts as not DELETE because of the IFNULL.
        /// </summary>
        private async Task<List<string>> GetSuccessfulSentBarcodesAsync(
            string storeId,
            string supplier,
            long matchId)
        {
            List<string> result = new List<string>();
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                using (SQLiteCommand cmd = new SQLiteCommand(
                        @"
SELECT DISTINCT barkod
FROM trendyol_magaza_gonderim_gecmisi
WHERE magaza_id=@m AND tedarikci=@t AND eslestirme_id=@e
  AND IFNULL(operation,'')<>'DELETE' AND status='SUCCESS';", conn))
                {
                    cmd.Parameters.AddWithValue("@m", storeId);
                    cmd.Parameters.AddWithValue("@t", supplier);
                    cmd.Parameters.AddWithValue("@e", matchId);
                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                            result.Add(SafeString(rdr[0]));
                    }
                }
            }

            return result;
        }

        private async Task PromoteTreatmentVersionAsync(MatchHeader candidate)
        {
            // Serializes version writes through the shared gate; the finally block releases it
            // even when a query throws.
            await _versionWriteGate.WaitAsync();
            try
            {
                using (SQLiteConnection conn = OpenTargetConnection())
                {
                    await conn.OpenAsync();
                    using (SQLiteTransaction tx = conn.BeginTransaction())
                    {
                        int currentVersion = 0;
                        using (SQLiteCommand cmd = new SQLiteCommand(
                            @"
SELECT IFNULL(MAX(versiyon),0) FROM trendyol_urun_eslestirme
WHERE tedarikci=@t AND urun_kodu=@u AND aktif=1;", conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@t", candidate.Supplier);
                            cmd.Parameters.AddWithValue("@u", candidate.ProductCode);
                            // Highest active version for this supplier and product code, or 0 when
                            // no row is active.
                            currentVersion = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                        }

                        // A candidate at or below the active version is dropped: candidate V2
                        // against active V3 commits with no change.
                        if (candidate.Version <= currentVersion)
                        {
                            tx.Commit();
                            return;
                        }

                        using (SQLiteCommand cmd = new SQLiteCommand(
                            @"
SELECT COUNT(*) FROM trendyol_urun_eslestirme
WHERE tedarikci=@t AND urun_kodu=@u AND aktif=1 AND durum=@d;", conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@t", candidate.Supplier);
                            cmd.Parameters.AddWithValue("@u", candidate.ProductCode);
                            cmd.Parameters.AddWithValue("@d", ElleDuzeltmeDurumu);
                            // Any active manually corrected row blocks automatic promotion.
                            if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0)
                            {
                                tx.Commit();
                                return;
                            }
                        }

                        // Deactivates every row of the product, the candidate included, and
                        // renames statuses starting with ANA to ESKI_ANA, so that after the next
                        // step only the candidate is active.
                        using (SQLiteCommand cmd = new SQLiteCommand(
                            @"
UPDATE trendyol_urun_eslestirme
SET aktif=0,
    durum=CASE WHEN durum LIKE 'ANA%' THEN 'ESKI_ANA' ELSE durum END,
    guncelleme_tarihi=datetime('now','localtime')
WHERE tedarikci=@t AND urun_kodu=@u;", conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@t", candidate.Supplier);
                            cmd.Parameters.AddWithValue("@u", candidate.ProductCode);
                            await cmd.ExecuteNonQueryAsync();
                        }

                        using (SQLiteCommand cmd = new SQLiteCommand(
                            @"
UPDATE trendyol_urun_eslestirme
SET aktif=1,durum='ANA_TEDAVI_ONAYLI',guncelleme_tarihi=datetime('now','localtime')
WHERE id=@id;", conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@id", candidate.Id);
                            await cmd.ExecuteNonQueryAsync();
                        }

                        // Both updates commit together; an exception before this point disposes
                        // the transaction uncommitted, which rolls it back.
                        tx.Commit();
                    }
                }
            }
            finally
            {
                _versionWriteGate.Release();
            }
        }

        protected override void Dispose(bool disposing)
		{
			// Designer components are disposed only on an explicit dispose, before the base form
			// releases its own resources.
			if (disposing && components != null)
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

	}
}
