/*
 * Gives each source product code a random replacement code, scoped by platform, store and
 * supplier, and remembers the pairing so later calls return the same code. EksikseUret is the
 * entry point. It reads the prefix, suffix, code type and variant flag through AyarOku from
 * kod_degistir_ayarlari in opencartdb.sqlite, and RastgeleTipMi gates the type. It then opens the
 * platform's own SQLite file named by KodDosyasi. Inside one transaction it returns an existing
 * mapping found by MevcutKod, or builds candidates with Uret until KodKullanildiMi finds a free
 * one and inserts it into yeni_urun_kodlari. A static lock serialises these steps within the
 * process.
 */
using System;
using System.Data.SQLite;
using System.Security.Cryptography;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Rastgele barkod üretimi (opencartdb.sqlite / kod_degistir_ayarlari).
    /// </summary>
    public static class RastgeleBarkodServisi
    {
        /// <summary>
        /// Settings connection in WAL mode with a busy timeout of 60000 ms, so a locked database is
        /// waited on rather than failing at once; EksikseUret builds its platform connections with
        /// the same options.
        /// </summary>
        private const string AyarBaglantisi = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;";
        private const string Rakamlar = "0123456789";
        private const string Harfler = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        /// <summary>
        /// Length of the random middle part only, so a finished code is the prefix length plus 13
        /// plus the suffix length.
        /// </summary>
        private const int KodUzunlugu = 13;

        /// <summary>
        /// Held for the whole of EksikseUret, so two threads of this process cannot both find a
        /// code free and then both insert it.
        /// </summary>
        private static readonly object _kilit = new object();
        private static readonly RandomNumberGenerator _rng = RandomNumberGenerator.Create();

        /// <summary>
        /// True only for the three labels below, compared case-insensitively after trimming; null,
        /// empty or any other text gives false, which means no random code is produced.
        /// </summary>
        public static bool RastgeleTipMi(string tip)
        {
            string t = (tip ?? string.Empty).Trim();
            return t.Equals("Sadece Rakam", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Sadece Harf", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Harf ve Rakam", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The Turkish-lettered names match only with exact case, while the ASCII spellings match
        /// in any case, e.g. "pttavm" gives pttavm.sqlite. Unknown, null or empty names fall back
        /// to opencartdb.sqlite, the same file that holds the settings.
        /// </summary>
        public static string KodDosyasi(string platform)
        {
            string p = (platform ?? string.Empty).Trim();
            if (p.Equals("Hepsiburada", StringComparison.OrdinalIgnoreCase)) return "hepsiburada.sqlite";
            if (p.Equals("Ptt Avm", StringComparison.OrdinalIgnoreCase) || p.Equals("PttAvm", StringComparison.OrdinalIgnoreCase)) return "pttavm.sqlite";
            if (p.Equals("Pazarama", StringComparison.OrdinalIgnoreCase)) return "pazarama.sqlite";
            if (p.Equals("N11", StringComparison.OrdinalIgnoreCase)) return "n11.sqlite";
            if (p.Equals("İdefix", StringComparison.Ordinal) || p.Equals("Idefix", StringComparison.OrdinalIgnoreCase)) return "idefix.sqlite";
            if (p.Equals("ÇiçekSepeti", StringComparison.Ordinal) || p.Equals("Ciceksepeti", StringComparison.OrdinalIgnoreCase)) return "ciceksepeti.sqlite";
            if (p.Equals("Amazon", StringComparison.OrdinalIgnoreCase)) return "amazon.sqlite";
            if (p.Equals("Trendruum", StringComparison.OrdinalIgnoreCase)) return "trendruum.sqlite";
            return "opencartdb.sqlite";
        }

        /// <summary>
        /// Var olanı döndürür; yoksa üretip kaydeder. Tip boşsa null.
        /// </summary>
        public static string EksikseUret(string platform, string magaza, string tedarikci, string kaynakKod, bool varyant)
        {
            // A blank source code returns null before any database is touched.
            string girilenKod = (kaynakKod ?? string.Empty).Trim();
            if (girilenKod.Length == 0) return null;

            lock (_kilit)
            {
                try
                {
                    string onKod, arkaKod, tip;
                    bool varyantDegistir;
                    // A missing settings row, a non-random type, or a variant while the variant
                    // flag is off all return null from inside the try, so they are not errors.
                    if (!AyarOku(platform, magaza, tedarikci, out onKod, out arkaKod, out tip, out varyantDegistir))
                        return null;
                    if (!RastgeleTipMi(tip)) return null;
                    if (varyant && !varyantDegistir) return null;

                    // The table is created on first use; its primary key allows only one stored
                    // code per source code within a platform, store and supplier.
                    using (var conn = new SQLiteConnection("Data Source=" + KodDosyasi(platform) + ";Version=3;Journal Mode=WAL;BusyTimeout=60000;"))
                    {
                        conn.Open();
                        using (var create = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS yeni_urun_kodlari (
    platform TEXT, magaza TEXT, tedarikci TEXT,
    urun_kodu TEXT, yeni_urun_kodu TEXT,
    PRIMARY KEY (platform, magaza, tedarikci, urun_kodu));", conn))
                            create.ExecuteNonQuery();

                        // The lookup, the uniqueness check and the insert all run in this
                        // transaction, so a failure before Commit leaves no partial row.
                        using (var tx = conn.BeginTransaction())
                        {
                            string mevcut = MevcutKod(conn, tx, platform, magaza, tedarikci, girilenKod);
                            // Reusing the stored code keeps results stable: the same source code
                            // always maps to the same generated code.
                            if (!string.IsNullOrWhiteSpace(mevcut))
                            {
                                tx.Commit();
                                return mevcut;
                            }

                            string uretilen = null;
                            // At most 100 tries. Each candidate is prefix + 13 random characters +
                            // suffix, e.g. prefix "AB" with "Sadece Rakam" gives "AB" followed by
                            // 13 digits. It is checked only against codes in the same platform,
                            // store and supplier.
                            for (int i = 0; i < 100 && uretilen == null; i++)
                            {
                                string aday = (onKod ?? string.Empty) + Uret(tip) + (arkaKod ?? string.Empty);
                                if (!KodKullanildiMi(conn, tx, platform, magaza, tedarikci, aday))
                                    uretilen = aday;
                            }
                            // Reached only after 100 collisions; the catch below wraps this like
                            // any other failure.
                            if (uretilen == null)
                                throw new InvalidOperationException("benzersiz kod bulunamadı");

                            using (var cmd = new SQLiteCommand(
                                "INSERT INTO yeni_urun_kodlari (platform, magaza, tedarikci, urun_kodu, yeni_urun_kodu) VALUES (@p, @m, @t, @u, @y);", conn, tx))
                            {
                                // Null scope values are stored as empty strings, the same way
                                // every query here binds them, so later lookups match the row.
                                cmd.Parameters.AddWithValue("@p", platform ?? string.Empty);
                                cmd.Parameters.AddWithValue("@m", magaza ?? string.Empty);
                                cmd.Parameters.AddWithValue("@t", tedarikci ?? string.Empty);
                                cmd.Parameters.AddWithValue("@u", girilenKod);
                                cmd.Parameters.AddWithValue("@y", uretilen);
                                cmd.ExecuteNonQuery();
                            }

                            tx.Commit();
                            return uretilen;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure, including database errors and running out of tries, becomes
                    // an InvalidOperationException. It names the platform and source code, keeps
                    // the original as inner exception, and its message says the product was not
                    // sent with the original barcode.
                    throw new InvalidOperationException("Rastgele barkod üretilemedi (" + platform + " / " + girilenKod + "): " + ex.Message + ". Ürün orijinal barkodla gönderilmedi.", ex);
                }
            }
        }

        /// <summary>
        /// The out values start as empty strings and false, so they are set even when no row
        /// matches and false is returned. NULL columns also become empty, and the variant flag is
        /// true only for "Evet", trimmed and compared case-insensitively.
        /// </summary>
        private static bool AyarOku(string platform, string magaza, string tedarikci,
            out string onKod, out string arkaKod, out string tip, out bool varyantDegistir)
        {
            onKod = arkaKod = tip = string.Empty;
            varyantDegistir = false;
            using (var conn = new SQLiteConnection(AyarBaglantisi))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(@"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform = @p AND magaza = @m AND tedarikci = @t
LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@p", platform ?? string.Empty);
                    cmd.Parameters.AddWithValue("@m", magaza ?? string.Empty);
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? string.Empty);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (!r.Read()) return false;
                        onKod = r["on_kod"] == DBNull.Value ? string.Empty : r["on_kod"].ToString();
                        arkaKod = r["arka_kod"] == DBNull.Value ? string.Empty : r["arka_kod"].ToString();
                        tip = r["rastgele_barkod_tipi"] == DBNull.Value ? string.Empty : r["rastgele_barkod_tipi"].ToString();
                        string vb = r["varyant_barkod_degistir"] == DBNull.Value ? string.Empty : r["varyant_barkod_degistir"].ToString();
                        varyantDegistir = vb.Trim().Equals("Evet", StringComparison.OrdinalIgnoreCase);
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored code, trimmed, or null when there is no row or the value is NULL. It
        /// runs on the caller's connection and transaction.
        /// </summary>
        private static string MevcutKod(SQLiteConnection conn, SQLiteTransaction tx, string platform, string magaza, string tedarikci, string kod)
        {
            using (var cmd = new SQLiteCommand(@"
SELECT yeni_urun_kodu FROM yeni_urun_kodlari
WHERE platform = @p AND magaza = @m AND tedarikci = @t AND urun_kodu = @u
LIMIT 1;", conn, tx))
            {
                cmd.Parameters.AddWithValue("@p", platform ?? string.Empty);
                cmd.Parameters.AddWithValue("@m", magaza ?? string.Empty);
                cmd.Parameters.AddWithValue("@t", tedarikci ?? string.Empty);
                cmd.Parameters.AddWithValue("@u", kod);
                object s = cmd.ExecuteScalar();
                return s == null || s == DBNull.Value ? null : s.ToString().Trim();
            }
        }

        /// <summary>
        /// Counts rows in the same scope that already use the candidate as their generated code;
        /// any count above zero means it is taken.
        /// </summary>
        private static bool KodKullanildiMi(SQLiteConnection conn, SQLiteTransaction tx, string platform, string magaza, string tedarikci, string yeniKod)
        {
            using (var cmd = new SQLiteCommand(@"
SELECT COUNT(*) FROM yeni_urun_kodlari
WHERE platform = @p AND magaza = @m AND tedarikci = @t AND yeni_urun_kodu = @y;", conn, tx))
            {
                cmd.Parameters.AddWithValue("@p", platform ?? string.Empty);
                cmd.Parameters.AddWithValue("@m", magaza ?? string.Empty);
                cmd.Parameters.AddWithValue("@t", tedarikci ?? string.Empty);
                cmd.Parameters.AddWithValue("@y", yeniKod);
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Picks digits (10), letters (26) or both (36); the last case covers "Harf ve Rakam", the
        /// only other type RastgeleTipMi lets through.
        /// </summary>
        private static string Uret(string tip)
        {
            string t = (tip ?? string.Empty).Trim();
            string alfabe = t.Equals("Sadece Rakam", StringComparison.OrdinalIgnoreCase) ? Rakamlar
                : t.Equals("Sadece Harf", StringComparison.OrdinalIgnoreCase) ? Harfler
                : Rakamlar + Harfler;
            // Four random bytes per character are read as a UInt32 and reduced modulo the alphabet
            // size, e.g. 1000 with the 36-character alphabet gives index 1000 % 36 = 28, which is
            // 'S'.
            byte[] tampon = new byte[KodUzunlugu * 4];
            _rng.GetBytes(tampon);
            char[] c = new char[KodUzunlugu];
            for (int i = 0; i < KodUzunlugu; i++) c[i] = alfabe[(int)(BitConverter.ToUInt32(tampon, i * 4) % (uint)alfabe.Length)];
            return new string(c);
        }
    }
}
