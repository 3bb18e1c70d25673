/*
 * Loads a stored XML field-mapping configuration for one source name from an SQLite table and
 * turns it into an Ana_form.XmlAlanEslestirme object. It also holds two static helpers: SutunOku
 * reads a column that may not exist in the result set, and StokMetniEslesir decides whether a
 * stock value matches a configured "out of stock" text. The caller supplies the connection and
 * keeps ownership of it, so it must already be open.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Opencart_Pazaryeri_Entegrasyonu.Properties;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class GorevKuyruguYoneticisi
    {
        // Verilen bağlantı üzerinden kaynak adına göre XML alan eşleştirmesini okur.
        private async Task<Ana_form.XmlAlanEslestirme> GetXmlAlanEslestirmeByKaynakAdiAsync(SQLiteConnection conn, string kaynakAdi)
        {
            // LIMIT 1 means at most one row is read, so each source name is treated as having a
            // single mapping row.
            const string sql = "SELECT * FROM xml_alan_eslestirme WHERE kaynak_adi = @kaynakAdi LIMIT 1";
            // Disposing the command and reader here releases only them; the connection passed in
            // stays open for the caller.
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                // The source name is bound as a parameter rather than being concatenated into the
                // SQL text.
                cmd.Parameters.AddWithValue("@kaynakAdi", kaynakAdi);
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    // A single ReadAsync is enough because the query returns zero or one row.
                    if (await reader.ReadAsync())
                    {
                        // The indexer reads assume every listed column exists and would throw
                        // otherwise. A database NULL comes back as DBNull, whose ToString gives an
                        // empty string, so those properties get "" rather than null. The two
                        // currency fields use SutunOku instead, so a missing column or a NULL
                        // value gives null for them.
                        return new Ana_form.XmlAlanEslestirme
                        {
                            KaynakAdi = reader["kaynak_adi"]?.ToString(),
                            KdvDahilMi = reader["kdv_dahil_mi"]?.ToString(),
                            KdvOraniXml = reader["kdv_orani_xml"]?.ToString(),
                            KdvOraniElle = reader["kdv_orani_elle"]?.ToString(),
                            UrunKodu = reader["urun_kodu"]?.ToString(),
                            UrunAdi = reader["urun_adi"]?.ToString(),
                            Aciklama = reader["aciklama"]?.ToString(),
                            Kategori1 = reader["kategori_1"]?.ToString(),
                            Fiyat = reader["fiyat"]?.ToString(),
                            Stok = reader["stok"]?.ToString(),
                            Resim1 = reader["resim_1"]?.ToString(),
                            Marka = reader["marka"]?.ToString(),
                            Kategori2 = reader["kategori_2"]?.ToString(),
                            Kategori3 = reader["kategori_3"]?.ToString(),
                            Kategori4 = reader["kategori_4"]?.ToString(),
                            Kategori5 = reader["kategori_5"]?.ToString(),
                            Kategori6 = reader["kategori_6"]?.ToString(),
                            Kategori7 = reader["kategori_7"]?.ToString(),
                            Kategori8 = reader["kategori_8"]?.ToString(),
                            Kategori9 = reader["kategori_9"]?.ToString(),
                            Kategori10 = reader["kategori_10"]?.ToString(),
                            Resim2 = reader["resim_2"]?.ToString(),
                            Resim3 = reader["resim_3"]?.ToString(),
                            Resim4 = reader["resim_4"]?.ToString(),
                            Resim5 = reader["resim_5"]?.ToString(),
                            Resim6 = reader["resim_6"]?.ToString(),
                            Resim7 = reader["resim_7"]?.ToString(),
                            Resim8 = reader["resim_8"]?.ToString(),
                            Resim9 = reader["resim_9"]?.ToString(),
                            Resim10 = reader["resim_10"]?.ToString(),
                            PiyasaFiyati = reader["piyasa_fiyati"]?.ToString(),
                            Barkod = reader["barkod"]?.ToString(),
                            DesiXml = reader["desi_xml"]?.ToString(),
                            DesiElle = reader["desi_elle"]?.ToString(),
                            Renk = reader["renk"]?.ToString(),
                            Beden = reader["beden"]?.ToString(),
                            En = reader["en"]?.ToString(),
                            Boy = reader["boy"]?.ToString(),
                            Yukseklik = reader["yukseklik"]?.ToString(),
                            GarantiSuresi = reader["garanti_suresi"]?.ToString(),
                            GarantiTipi = reader["garanti_tipi"]?.ToString(),
                            VaryantBasligi1 = reader["varyant_basligi_1"]?.ToString(),
                            VaryantDegeri1 = reader["varyant_degeri_1"]?.ToString(),
                            VaryantBasligi2 = reader["varyant_basligi_2"]?.ToString(),
                            VaryantDegeri2 = reader["varyant_degeri_2"]?.ToString(),
                            VaryantStok = reader["varyant_stok"]?.ToString(),
                            VaryantBarkod = reader["varyant_barkod"]?.ToString(),
                            VaryantFiyat = reader["varyant_fiyat"]?.ToString(),
                            VaryantResim1 = reader["varyant_resim_1"]?.ToString(),
                            VaryantResim2 = reader["varyant_resim_2"]?.ToString(),
                            VaryantResim3 = reader["varyant_resim_3"]?.ToString(),
                            VaryantResim4 = reader["varyant_resim_4"]?.ToString(),
                            VaryantResim5 = reader["varyant_resim_5"]?.ToString(),
                            VaryantResim6 = reader["varyant_resim_6"]?.ToString(),
                            VaryantResim7 = reader["varyant_resim_7"]?.ToString(),
                            VaryantResim8 = reader["varyant_resim_8"]?.ToString(),
                            VaryantResim9 = reader["varyant_resim_9"]?.ToString(),
                            VaryantResim10 = reader["varyant_resim_10"]?.ToString(),
                            ResimOnEki = reader["resim_on_eki"]?.ToString(),
                            VaryantDugum = reader["varyant_dugum"]?.ToString(),
                            UrunDugum = reader["urun_dugum"]?.ToString(),
                            MarkaVarsayilan = reader["marka_varsayilan"]?.ToString(),
                            VaryantSecenekleri = reader["varyant_secenekleri_dugum"]?.ToString(),
                            OndalikAyracFiyat = reader["ondalik_ayrac_fiyat"]?.ToString(),
                            OndalikAyracStok = reader["ondalik_ayrac_stok"]?.ToString(),
                            KategoriVarsayilan = reader["kategori_varsayilan"]?.ToString(),
                            StokDuzeltilecek = reader["stok_duzeltilecek"]?.ToString(),
                            StokDuzeltildi = reader["stok_duzeltildi"]?.ToString(),
                            StokMinimum = reader["stok_minimum"]?.ToString(),
                            StokVarsayilan = reader["stok_varsayilan"]?.ToString(),
                            UrunResimDugum = reader["urun_resim_dugum"]?.ToString(),
                            StokSabit = reader["stok_sabit"]?.ToString(),
                            VaryantResimDugum = reader["varyant_resim_dugum"]?.ToString(),
                            VaryantFiyatKontrol = reader["varyant_fiyat_kontrol"]?.ToString(),
                            DovizAlani = SutunOku(reader, "doviz_alani"),
                            DovizEslesmesi = SutunOku(reader, "doviz_eslesmesi")
                        };
                    }
                }
            }
            // No row matched the source name, so callers must handle a null mapping.
            return null;
        }

        /// <summary>Belirtilen sütun varsa değerini, yoksa null döndürür.</summary>
        private static string SutunOku(System.Data.Common.DbDataReader r, string ad)
        {
            // Column names are searched one by one, so this lookup costs one pass over the
            // result's columns on every call.
            for (int i = 0; i < r.FieldCount; i++)
            {
                // The name match ignores case ordinally, so "DOVIZ_ALANI" matches "doviz_alani".
                // The first matching column wins, and a NULL value is returned as null rather than
                // an empty string.
                if (string.Equals(r.GetName(i), ad, StringComparison.OrdinalIgnoreCase))
                    return r.IsDBNull(i) ? null : r.GetValue(i)?.ToString();
            }
            // An absent column gives the same null as a NULL value, so callers cannot tell the two
            // apart.
            return null;
        }

        /// <summary>
        /// Stok metni eşleştirici — gelen değer, aranan "stok yok" metniyle
        /// büyük/küçük harf gözetmeden eşleşiyor mu? Sayı içeren değerler eşleşmez.
        /// </summary>
        private static bool StokMetniEslesir(string gelen, string aranan)
        {
            // With no configured text there is nothing to match, so a stock value is never treated
            // as the "out of stock" text.
            if (string.IsNullOrEmpty(aranan)) return false;
            // Any digit anywhere rejects the match, so "0" or "stok yok 0" returns false and is
            // left to numeric handling. gelen must not be null here, because Any enumerates it.
            if (gelen.Any(char.IsDigit)) return false;
            // Only the configured text is trimmed. For a configured "stok yok ", the input "stok
            // yok" matches, but " stok yok" with a leading space does not.
            string a = aranan.Trim();
            // A cheap culture-free case-insensitive check covers plain ASCII differences such as
            // "YOK" against "yok".
            if (string.Equals(gelen, a, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Compare(gelen, a, CultureInfo.GetCultureInfo("tr-TR"), CompareOptions.IgnoreCase) == 0) return true;
            // Neither comparison matched, so the value is not the "out of stock" text.
            return false;
        }
    }
}
