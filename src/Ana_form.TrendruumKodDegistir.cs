/*
 * Builds the product codes sent to the Trendruum marketplace, checks whether a product description
 * has real text, and starts a manual price update from a menu. ResolveTrendruumProductCodeAsync
 * reads the store and supplier settings row through GetTrendruumKodDegistirAyarAsync. It then
 * either looks up a stored replacement code with GetTrendruumYeniUrunKoduAsync, and optionally
 * generates one, or wraps the code in a prefix and suffix. The result always passes through
 * TruncateCode, except that blank input returns an empty string. The click handler reads account
 * fields from the menu item's Tag and runs the comparison update off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using MySql.Data.MySqlClient;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form
    {
        // ==========================================
        // TRENDRUUM — KOD DEĞİŞTİR YARDIMCI METOTLARI
        // Aynı tabloyu kullanıyoruz, platform = 'Trendruum' filtre ile
        // ==========================================

        private async Task<KodDegistirAyar> GetTrendruumKodDegistirAyarAsync(
        SQLiteConnection conn, string magazaForDb, string tedarikci)
        {
            const string sql = @"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform = 'Trendruum'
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
                        // DBNull.ToString() returns an empty string, so each of the four
                        // properties is non-null.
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
            // A null here means no settings row exists, and the resolver then only truncates the
            // trimmed code.
            return null;
        }

        private async Task<string> GetTrendruumYeniUrunKoduAsync(
        string magazaForDb, string urunKodu, string tedarikci)
        {
            try
            {
                // This uses its own connection from TrendruumKodBaglantisi rather than the
                // connection passed to the resolver, so the stored codes can live in a different
                // database file.
                using (var trrConn = new SQLiteConnection(TrendruumKodBaglantisi))
                {
                    await trrConn.OpenAsync();

                    const string ddl = @"
CREATE TABLE IF NOT EXISTS yeni_urun_kodlari (
    platform TEXT, magaza TEXT, tedarikci TEXT,
    urun_kodu TEXT, yeni_urun_kodu TEXT,
    PRIMARY KEY (platform, magaza, tedarikci, urun_kodu));";
                    // The CREATE runs on every call so the SELECT below does not fail on a
                    // database where the table was never created.
                    using (var c = new SQLiteCommand(ddl, trrConn))
                        c.ExecuteNonQuery();

                    const string sql = @"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform = 'Trendruum'
  AND magaza = @magaza
  AND urun_kodu = @urunKodu
  AND tedarikci = @tedarikci
LIMIT 1;";
                    using (var cmd = new SQLiteCommand(sql, trrConn))
                    {
                        cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                        cmd.Parameters.AddWithValue("@urunKodu", (urunKodu ?? "").Trim());
                        cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                        // ExecuteScalar yields null when no row matches, so a missing mapping
                        // returns null, and so does any exception caught below.
                        return (await cmd.ExecuteScalarAsync())?.ToString();
                    }
                }
            }
            catch { return null; }
        }

        private async Task<string> ResolveTrendruumProductCodeAsync(
            SQLiteConnection conn,
            string magazaForDb,
            string tedarikci,
            string originalCode,
            bool isVariant,
            bool eksikseUret = false)
        {
            // Blank input returns an empty string without truncation, and no settings lookup is
            // made.
            if (string.IsNullOrWhiteSpace(originalCode)) return "";
            string code = originalCode.Trim();

            var ayar = await GetTrendruumKodDegistirAyarAsync(conn, magazaForDb, tedarikci);
            if (ayar == null) return TruncateCode(code);

            // Barcode mode outranks prefix and suffix: once a barcode type is set, OnKod and
            // ArkaKod are ignored even when no stored code is found.
            bool barkodModu = !string.IsNullOrWhiteSpace(ayar.RastgeleBarkodTipi);
            bool onKod = !string.IsNullOrWhiteSpace(ayar.OnKod);
            bool arkaKod = !string.IsNullOrWhiteSpace(ayar.ArkaKod);

            if (!isVariant)
            {
                if (barkodModu)
                {
                    // When no stored code exists and eksikseUret is false, the trimmed original
                    // code is kept unchanged.
                    var dbKod = await GetTrendruumYeniUrunKoduAsync(magazaForDb, code, tedarikci);
                    if (eksikseUret && string.IsNullOrWhiteSpace(dbKod))
                        dbKod = RastgeleBarkodServisi.EksikseUret(
                            "Trendruum", magazaForDb, tedarikci, code, false);
                    if (!string.IsNullOrWhiteSpace(dbKod))
                        code = dbKod.Trim();
                }
                else if (onKod || arkaKod)
                {
                    // Example: with OnKod "AB", ArkaKod "-X" and code "123", the result is
                    // "AB123-X" before truncation.
                    code = (onKod ? ayar.OnKod : "") + code + (arkaKod ? ayar.ArkaKod : "");
                }
            }
            else
            {
                // The value is lowercased but not trimmed, so "EVET" enables this while " evet"
                // does not. When it is off, variant codes pass through only trimmed and truncated.
                bool varyantAcik = !string.IsNullOrWhiteSpace(ayar.VaryantBarkodDegistir)
                    && ayar.VaryantBarkodDegistir.ToLowerInvariant() == "evet";

                if (varyantAcik)
                {
                    if (!barkodModu && (onKod || arkaKod))
                    {
                        code = (onKod ? ayar.OnKod : "") + code + (arkaKod ? ayar.ArkaKod : "");
                    }
                    else if (barkodModu)
                    {
                        var dbKod = await GetTrendruumYeniUrunKoduAsync(magazaForDb, code, tedarikci);
                        if (eksikseUret && string.IsNullOrWhiteSpace(dbKod))
                            dbKod = RastgeleBarkodServisi.EksikseUret(
                                "Trendruum", magazaForDb, tedarikci, code, true);
                        if (!string.IsNullOrWhiteSpace(dbKod))
                            code = dbKod.Trim();
                    }
                }
            }

            return TruncateCode(code);
        }

        private static bool TrendruumAciklamaGecerliMi(string aciklama)
        {
            if (string.IsNullOrWhiteSpace(aciklama)) return false;

            // HTML etiketlerindeki tırnakları (class="a" gibi) gövde casus metni
            // sanıp "harfli" saymaz; önce tüm <...> blokları temizlenir.
            var metin = WebUtility.HtmlDecode(TrendruumHtmlEtiketKalibi.Replace(aciklama, " ")) ?? "";
            // Tags are stripped and entities decoded first, so "<p>&nbsp;</p>" yields only
            // whitespace and is rejected.
            for (int i = 0; i < metin.Length; i++)
                if (char.IsLetterOrDigit(metin[i])) return true;

            // A text with no letter or digit, for example only punctuation, counts as invalid.
            return false;
        }

        /// <summary>
        /// As an async void event handler, this catches every exception itself, because nothing can
        /// await it.
        /// </summary>
        private async void TrendruumManuelFiyat_Click(object sender, EventArgs e)
        {
            try
            {
                var item = sender as ToolStripMenuItem;
                if (item?.Tag == null) return;

                // Tag is read dynamically, so a missing property fails only at runtime and lands
                // in the catch below.
                dynamic acc = item.Tag;

                UIThreadHelper.AppendTextSafe(richTextBox1, "[TRR-FIYAT] Başladı → " + 
                acc.MagazaAdi + "/" + acc.Tedarikci + "\n");

                string magazaAdi = acc.MagazaAdi?.ToString();
                string magazaId = acc.MagazaId?.ToString();
                string tedarikci = acc.Tedarikci?.ToString();
                string apiKey = acc.ApiKey?.ToString();
                string apiSecret = acc.ApiSecretKey?.ToString();

                // Task.Run keeps the network and database work off the UI thread, and log output
                // goes through UIThreadHelper.
                await Task.Run(() => 
                TrendruumKarsilastirmaliGuncelleAsync(magazaAdi, magazaId, apiKey, 
                apiSecret, new List<string> { tedarikci }, false, true, "[TRR-FIYAT]"));

                UIThreadHelper.AppendTextSafe(richTextBox1, "[TRR-FIYAT] Bitti.\n");
            }
            catch (Exception ex)
            {
                // The exception message passes through GunlukMaskesi.Maskele before it is written
                // to the log box.
                UIThreadHelper.AppendTextSafe(richTextBox1, "[TRR-FIYAT][ERR] " + 
                Opencart_Pazaryeri_Entegrasyonu.Services.GunlukMaskesi.Maskele(ex.Message) + "\n");
            }
        }



    }
}
