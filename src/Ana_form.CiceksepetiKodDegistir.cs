/*
 * Handles ÇiçekSepeti work inside the main form. A menu click reads store and supplier data from
 * the clicked item's Tag and runs a price comparison update off the UI thread, logging start, end
 * and errors to richTextBox1. Product codes are resolved against per-store, per-supplier settings
 * in kod_degistir_ayarlari: either a stored replacement code from ciceksepeti.sqlite (optionally
 * generated when missing), or the code wrapped in a prefix and suffix, then passed through
 * TruncateCode. Two static helpers prepare description text and a barcode limited to ASCII letters
 * and digits.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using FuzzySharp;
using Opencart_Pazaryeri_Entegrasyonu.Services;


namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : System.Windows.Forms.Form
    {
        #region Çiçeksepeti Manuel Fiyat Click

/// <summary>
/// An async void event handler, so every failure, including ones from the awaited update, has to be
/// caught here and written to the log.
/// </summary>
private async void CiceksepetiManuelFiyat_Click(object sender, EventArgs e)
        {
            try
            {
                var mi = sender as ToolStripMenuItem;
                // Menu items without a Tag are ignored without any log line.
                if (mi?.Tag == null) return;
                // Tag members are resolved at runtime, so a missing property throws and ends up in
                // the catch below.
                dynamic it = mi.Tag;
                UIThreadHelper.AppendTextSafe(richTextBox1, $"[CS-FIYAT] Başladı → {it.MagazaAdi}/{it.Tedarikci}\n");

                string magazaAdi = (string)it.MagazaAdi?.ToString();
                string magazaId = (string)it.MagazaId?.ToString();
                string tedarikci = (string)it.Tedarikci?.ToString();
                string apiKey = (string)it.ApiKey?.ToString();

                // Awaiting the Task.Run keeps the form responsive, and "Bitti" is logged only
                // after the update finishes. The supplier list holds just the one supplier from
                // the Tag.
                await Task.Run(() =>
                    CsMagazayiKarsilastirmaliGuncelleAsync(
                        magazaAdi,
                        magazaId,
                        apiKey,
                        new List<string> { tedarikci },
                        KarsilastirmaTuru.Fiyat
                    ));

                UIThreadHelper.AppendTextSafe(richTextBox1, "[CS-FIYAT] Bitti.\n");
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[CS-FIYAT][ERR] " + ex.Message + "\n");
            }
        }
        #endregion

        #region Çiçeksepeti KodDegistir / URUN_KODLARI Helpers

/// <summary>
/// Returns the first settings row for this store and supplier on ÇiçekSepeti, or null when there is
/// none. A NULL column becomes an empty string, never null.
/// </summary>
private async Task<KodDegistirAyar> GetCiceksepetiKodDegistirAyarAsync(
            SQLiteConnection conn,
            string magazaForDb,
            string tedarikci)
        {
            using var cmd = new SQLiteCommand(@"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform = 'ÇiçekSepeti'
  AND magaza   = @magaza
  AND tedarikci= @tedarikci
LIMIT 1;", conn);
            cmd.Parameters.AddWithValue("@magaza", magazaForDb);
            cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

            using var rdr = await cmd.ExecuteReaderAsync();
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
            return null;
        }

        /// <summary>
        /// ÇiçekSepeti YENİ_URUN_KODU: ciceksepeti.sqlite içindeki yeni_urun_kodlari tablosundan dönüştürülmüş kodu çeker.
        /// </summary>
        private async Task<string?> GetCiceksepetiYeniUrunKoduAsync(string magazaForDb, string urunKodu, string tedarikci)
        {
            try
            {
                // Opens its own connection to ciceksepeti.sqlite instead of using the caller's
                // connection. The busy timeout lets it wait up to 15 seconds for a lock.
                using var csConn = new SQLiteConnection("Data Source=ciceksepeti.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000");
                await csConn.OpenAsync();

                // Creating the table on demand means a lookup against a fresh database finds no
                // row instead of failing.
                using (var c = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS yeni_urun_kodlari (
    platform TEXT, magaza TEXT, tedarikci TEXT,
    urun_kodu TEXT, yeni_urun_kodu TEXT,
    PRIMARY KEY (platform, magaza, tedarikci, urun_kodu));", csConn))
                    c.ExecuteNonQuery();

                using var cmd = new SQLiteCommand(@"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform = 'ÇiçekSepeti'
  AND magaza = @magaza
  AND urun_kodu = @urunKodu
  AND tedarikci = @tedarikci
LIMIT 1;", csConn);
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                // The code is trimmed so it matches keys stored without surrounding spaces.
                cmd.Parameters.AddWithValue("@urunKodu", (urunKodu ?? "").Trim());
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                // Returns null when no row matches. Any exception also yields null, so callers
                // cannot tell a missing code from a failed lookup.
                return (await cmd.ExecuteScalarAsync())?.ToString();
            }
            catch
            {
                return null;
            }
        }

        private async Task<string> ResolveCiceksepetiProductCodeAsync(
            SQLiteConnection conn,
            string magazaForDb,
            string tedarikci,
            string originalCode,
            bool isVariant,
            bool eksikseUret = false)
        {
            // Blank input returns an empty string without touching the database.
            if (string.IsNullOrWhiteSpace(originalCode)) return "";
            var code = originalCode.Trim();

            var ayar = await GetCiceksepetiKodDegistirAyarAsync(conn, magazaForDb, tedarikci);
            // Without a settings row, the trimmed original code is used, only truncated.
            if (ayar == null) return TruncateCode(code);

            // A non-empty random barcode type takes precedence over the prefix and suffix for main
            // products and for variants alike.
            bool randomStand = !string.IsNullOrWhiteSpace(ayar.RastgeleBarkodTipi);
            bool hasOn = !string.IsNullOrWhiteSpace(ayar.OnKod);
            bool hasArka = !string.IsNullOrWhiteSpace(ayar.ArkaKod);

            if (!isVariant)
            {
                if (randomStand)
                {
                    var forced = await GetCiceksepetiYeniUrunKoduAsync(magazaForDb, code, tedarikci);
                    // A replacement is generated only when the caller passes eksikseUret. The
                    // false argument marks a main product.
                    if (eksikseUret && string.IsNullOrWhiteSpace(forced))
                    {
                        forced = Services.RastgeleBarkodServisi.EksikseUret("ÇiçekSepeti", magazaForDb, tedarikci, code, false);
                    }
                    if (!string.IsNullOrWhiteSpace(forced))
                        code = forced.Trim();
                }
                else if (hasOn || hasArka)
                {
                    // Example: OnKod "AB", ArkaKod "X" and code "123" give "AB123X".
                    code = (hasOn ? ayar.OnKod : "") + code + (hasArka ? ayar.ArkaKod : "");
                }
                return TruncateCode(code);
            }

            // Variant codes change only when VaryantBarkodDegistir is "evet" in any letter case.
            // Any other value keeps the variant's original code.
            bool varyantDegistir =
                !string.IsNullOrWhiteSpace(ayar.VaryantBarkodDegistir) &&
                ayar.VaryantBarkodDegistir.ToLowerInvariant() == "evet";

            if (!varyantDegistir)
                return TruncateCode(code);

            // ✔ On/Arka VARYANTA UYGULANIR
            if (!randomStand && (hasOn || hasArka))
            {
                code = (hasOn ? ayar.OnKod : "") + code + (hasArka ? ayar.ArkaKod : "");
                return TruncateCode(code);
            }

            // ✔ Random varyant => YENİ_URUN_KODU
            if (randomStand)
            {
                var forced = await GetCiceksepetiYeniUrunKoduAsync(magazaForDb, code, tedarikci);
                if (eksikseUret && string.IsNullOrWhiteSpace(forced))
                {
                    // Same generation as for main products, with true marking a variant.
                    forced = Services.RastgeleBarkodServisi.EksikseUret("ÇiçekSepeti", magazaForDb, tedarikci, code, true);
                }
                if (!string.IsNullOrWhiteSpace(forced))
                    code = forced.Trim();
            }

            // With a random type but no stored or generated code, the variant keeps its original
            // trimmed code.
            return TruncateCode(code);
        }
        #endregion

        #region Çiçeksepeti Ürün Hazırlama

/// <summary>
/// A blank description falls back to the product name. Text under 30 characters gets a fixed
/// sentence appended, for example "Vazo" becomes "Vazo Ürün detayları için lütfen görselleri
/// inceleyiniz.", and the result is cut to 20000 characters.
/// </summary>
private static string CiceksepetiAciklamaHazirla(string aciklama, string urunAdi)
        {
            string hazir = (aciklama ?? "").Trim();
            if (string.IsNullOrWhiteSpace(hazir)) hazir = (urunAdi ?? "").Trim();

            if (hazir.Length < 30)
                hazir += " Ürün detayları için lütfen görselleri inceleyiniz.";

            if (hazir.Length > 20000)
                hazir = hazir.Substring(0, 20000);

            return hazir;
        }

        /// <summary>
        /// Turkish letters are mapped to ASCII and every other non-alphanumeric character is
        /// dropped. For example, "Çiçek-12 ş" becomes "Cicek12s".
        /// </summary>
        private static string CiceksepetiBarkodHazirla(string kod)
        {
            var x = (kod ?? "").Trim();

            var sb = new System.Text.StringBuilder(x.Length);
            foreach (var c0 in x)
            {
                char c = c0;
                switch (c)
                {
                    case 'ç': c = 'c'; break;
                    case 'Ç': c = 'C'; break;
                    case 'ğ': c = 'g'; break;
                    case 'Ğ': c = 'G'; break;
                    case 'ı': c = 'i'; break;
                    case 'İ': c = 'I'; break;
                    case 'ö': c = 'o'; break;
                    case 'Ö': c = 'O'; break;
                    case 'ş': c = 's'; break;
                    case 'Ş': c = 'S'; break;
                    case 'ü': c = 'u'; break;
                    case 'Ü': c = 'U'; break;
                }

                if ((c >= 'A' && c <= 'Z') ||
                    (c >= 'a' && c <= 'z') ||
                    (c >= '0' && c <= '9'))
                {
                    sb.Append(c);
                }
            }

            x = sb.ToString();
            // Truncation to 50 characters happens before the minimum-length check. Fewer than 3
            // remaining characters return null, so callers must handle a missing barcode.
            if (x.Length > 50) x = x.Substring(0, 50);
            if (x.Length < 3) return null;
            return x;
        }
        #endregion
}
}
