/*
 * Checks, with a new SQLite connection per call, whether the magaza_tedarikci_secimi table holds a
 * row tying a platform, a store and a supplier together.
 */
using System;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Platform, mağaza ve tedarikçi arasındaki bağın kayıtlı olup olmadığını denetler.
    /// </summary>
    public static class MagazaTedarikciBagi
    {
        private const string OpenCartConnStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";

        /// <summary>magaza alanı [Mağaza adı, id] biçiminde; ad farklı olsa da id ile eşleşir.</summary>
        public static async Task<bool> EkliMiAsync(string platform, string magazaAdi, string magazaId, string tedarikci)
        {
            // A blank supplier or store id returns false without opening the database.
            if (string.IsNullOrWhiteSpace(tedarikci) || string.IsNullOrWhiteSpace(magazaId))
                return false;

            // Builds the stored store text: name Ana with id 42 gives "[Ana, 42]", and a null name
            // gives "[, 42]".
            string magazaForDb = "[" + (magazaAdi ?? string.Empty) + ", " + magazaId.Trim() + "]";

            using (var conn = new SQLiteConnection(OpenCartConnStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // Platform and supplier are trimmed and compared case-insensitively. The LIKE
                // branch accepts any stored store ending in ", 42]", so a renamed store still
                // matches by id.
                const string sql = "\nSELECT 1 FROM magaza_tedarikci_secimi\nWHERE TRIM(platform) = @p COLLATE NOCASE\n  AND TRIM(tedarikci) = @t COLLATE NOCASE\n  AND (TRIM(magaza) = @m OR TRIM(magaza) LIKE '%, ' || @id || ']')\nLIMIT 1;";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@p", (platform ?? string.Empty).Trim());
                    cmd.Parameters.AddWithValue("@t", tedarikci.Trim());
                    cmd.Parameters.AddWithValue("@m", magazaForDb);
                    cmd.Parameters.AddWithValue("@id", magazaId.Trim());
                    // ExecuteScalar gives null when no row matched, so any returned row means the
                    // link exists.
                    return await cmd.ExecuteScalarAsync().ConfigureAwait(false) != null;
                }
            }
        }
    }
}
