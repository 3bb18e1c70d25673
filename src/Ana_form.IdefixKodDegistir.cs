/*
 * Handles Idefix tasks for the main form: a menu handler that runs a price comparison update for
 * one store and supplier off the UI thread, plus helpers that read per-store settings from SQLite.
 * ResolveIdefixProductCodeAsync reads the code-change settings from kod_degistir_ayarlari through
 * the caller's connection. It combines them with code mappings kept in a separate idefix.sqlite
 * file to decide which product or variant code is used. It can also ask RastgeleBarkodServisi to
 * create a missing mapping. The mapping and cargo lookups return null on failure instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenAI.Chat;
using Opencart_Pazaryeri_Entegrasyonu.Properties;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using System.ClientModel;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.ServiceModel;
using OpenAI;
using OpenAI.Responses;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Menu click handler; the item's Tag holds store data read through dynamic. Because the
        /// method is async void, every exception, including a missing dynamic member, is caught and
        /// written to richTextBox1 instead of escaping.
        /// </summary>
        private async void IdefixManuelFiyat_Click(object sender, EventArgs e)
        {
            try
            {
                var mi = sender as ToolStripMenuItem;
                // Clicks on items without a Tag are ignored without any log line.
                if (mi?.Tag == null) return;
                dynamic info = mi.Tag;
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    $"[IDX-FIYAT] Başladı → {info.MagazaAdi}/{info.Tedarikci}\n");

                // Values are copied into plain strings before Task.Run, so the background lambda
                // captures no dynamic object; a null member gives a null string.
                string magazaAdi = info.MagazaAdi?.ToString();
                string magazaId = info.MagazaId?.ToString();
                string tedarikci = info.Tedarikci?.ToString();
                string apiKey = info.ApiKey?.ToString();
                string apiSecret = info.ApiSecretKey?.ToString();
                // The work runs on the thread pool to keep the form responsive. Only the clicked
                // item's supplier is passed, with the price comparison type.
                await Task.Run(() => IdxMagazayiKarsilastirmaliGuncelleAsync(magazaAdi, magazaId, apiKey,
                    apiSecret, new List<string> { tedarikci }, KarsilastirmaTuru.Fiyat));
                UIThreadHelper.AppendTextSafe(richTextBox1, "[IDX-FIYAT] Bitti.\n");
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    $"[IDX-FIYAT][ERR] {ex.Message}\n");
            }
        }
        /// <summary>
        /// Returns the first settings row for İdefix, store and supplier, or null when none exists.
        /// The caller owns the connection and must open it first. A NULL column reads as DBNull,
        /// whose ToString is empty, so every returned field is a string and never null.
        /// </summary>
        private async Task<KodDegistirAyar> GetIdefixKodDegistirAyarAsync(SQLiteConnection conn, string magazaForDb, string tedarikci)
        {
            const string sql = @"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform = 'İdefix'
  AND magaza   = @magaza
  AND tedarikci= @tedarikci
LIMIT 1;";
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    if (await rdr.ReadAsync())
                    {
                        return new KodDegistirAyar
                        {
                            OnKod = rdr["on_kod"]?.ToString() ?? "",
                            ArkaKod = rdr["arka_kod"]?.ToString() ?? "",
                            RastgeleBarkodTipi = rdr["rastgele_barkod_tipi"]?.ToString() ?? "",
                            VaryantBarkodDegistir = rdr["varyant_barkod_degistir"]?.ToString() ?? ""
                        };
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Uses its own connection to idefix.sqlite, not the caller's. The table is created if
        /// missing, so a new file gives no match rather than an error. Returns null when no row
        /// matches or anything fails.
        /// </summary>
        private async Task<string> GetIdefixYeniUrunKoduAsync(string magazaForDb, string urunKodu, string tedarikci)
        {
            try
            {
                using (var ideConn = new SQLiteConnection("Data Source=idefix.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    await ideConn.OpenAsync();
                    using (var ensure = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS yeni_urun_kodlari (
    platform TEXT, magaza TEXT, tedarikci TEXT,
    urun_kodu TEXT, yeni_urun_kodu TEXT,
    PRIMARY KEY (platform, magaza, tedarikci, urun_kodu));", ideConn))
                        ensure.ExecuteNonQuery();
                    const string sql = @"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform = 'İdefix'
  AND magaza = @magaza
  AND urun_kodu = @urunKodu
  AND tedarikci = @tedarikci
LIMIT 1;";
                    using (var cmd = new SQLiteCommand(sql, ideConn))
                    {
                        cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                        // The key is trimmed, and a null code becomes empty, so stored keys are
                        // matched in trimmed form.
                        cmd.Parameters.AddWithValue("@urunKodu", (urunKodu ?? "").Trim());
                        cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                        return (await cmd.ExecuteScalarAsync())?.ToString();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A random barcode type takes precedence over prefix and suffix. Example: OnKod "AB",
        /// ArkaKod "X", no random type, non-variant " 123 " becomes "AB123X" before TruncateCode.
        /// If there is no mapping and eksikseUret is false, the trimmed code is kept.
        /// </summary>
        private async Task<string> ResolveIdefixProductCodeAsync(SQLiteConnection conn, string magazaForDb, string tedarikci, string originalCode, bool isVariant, bool eksikseUret = false)
        {
            if (string.IsNullOrWhiteSpace(originalCode))
                return "";
            string code = originalCode.Trim();
            KodDegistirAyar ayar = await GetIdefixKodDegistirAyarAsync(conn, magazaForDb, tedarikci);
            // With no settings row, only trimming and TruncateCode apply.
            if (ayar == null)
                return TruncateCode(code);
            bool hasRandomType = !string.IsNullOrWhiteSpace(ayar.RastgeleBarkodTipi);
            bool hasOnKod = !string.IsNullOrWhiteSpace(ayar.OnKod);
            bool hasArkaKod = !string.IsNullOrWhiteSpace(ayar.ArkaKod);
            if (!isVariant)
            {
                if (hasRandomType)
                {
                    string mapped = await GetIdefixYeniUrunKoduAsync(magazaForDb, code, tedarikci);
                    if (eksikseUret && string.IsNullOrWhiteSpace(mapped))
                        mapped = RastgeleBarkodServisi.EksikseUret("İdefix", magazaForDb, tedarikci, code, false);
                    if (!string.IsNullOrWhiteSpace(mapped)) code = mapped.Trim();
                }
                else if (hasOnKod || hasArkaKod)
                    code = (hasOnKod ? ayar.OnKod : "") + code + (hasArkaKod ? ayar.ArkaKod : "");
                return TruncateCode(code);
            }
            // The value is compared after lowercasing, so "Evet" and "EVET" match too. Any other
            // value leaves variant codes untouched.
            bool varyantBarkodDegistir = !string.IsNullOrWhiteSpace(ayar.VaryantBarkodDegistir) &&
                                         ayar.VaryantBarkodDegistir.ToLowerInvariant() == "evet";
            if (!varyantBarkodDegistir)
                return TruncateCode(code);
            if (!hasRandomType && (hasOnKod || hasArkaKod))
            {
                code = (hasOnKod ? ayar.OnKod : "") + code + (hasArkaKod ? ayar.ArkaKod : "");
                return TruncateCode(code);
            }
            // Reached when a random type is set, or when no prefix, suffix or random type exists;
            // in the latter case the code stays unchanged.
            if (hasRandomType)
            {
                string mapped = await GetIdefixYeniUrunKoduAsync(magazaForDb, code, tedarikci);
                if (eksikseUret && string.IsNullOrWhiteSpace(mapped))
                    mapped = RastgeleBarkodServisi.EksikseUret("İdefix", magazaForDb, tedarikci, code, true);
                if (!string.IsNullOrWhiteSpace(mapped)) code = mapped.Trim();
            }
            return TruncateCode(code);
        }

        /// <summary>
        /// Parses kargo_id as a long. Returns null when no row exists, the value is NULL or not
        /// numeric, or the query throws.
        /// </summary>
        private async Task<long?> GetIdefixKargoFirmaIdAsync(SQLiteConnection conn, string magazaForDb)
        {
            try
            {
                const string sql = @"
SELECT kargo_id FROM kargo_secim
WHERE platform = 'İdefix' AND magaza = @m LIMIT 1;";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@m", magazaForDb);
                    var val = await cmd.ExecuteScalarAsync();
                    if (val != null && val != DBNull.Value && long.TryParse(val.ToString().Trim(), out long res))
                        return res;
                }
            }
            catch { }
            return null;
        }
    }
}
