using System;
using System.Data.SQLite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using OfficeOpenXml;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class GorevKuyruguYoneticisi
    {
        private static readonly Random tohumUreteci = new Random();

        /// <summary>
        /// Belirtilen uzunlukta rastgele bir string üretir.
        /// digits    => 0..9 karakterlerini karıştır
        /// letters   => A..Z karakterlerini karıştır
        /// Eğer digits ve letters ikisi de false ise => boş string döner.
        /// </summary>
        internal static string GenerateRandomCodeRange(int length, bool digits, bool letters)
        {
            // The pool is 10 characters with digits only, 26 with letters only and 36 with both.
            // With digits only, a length of 6 gives 10^6 possible codes.
            string pool = "";

            // Rakamları dahil et
            if (digits)
            {
                pool += "0123456789";
            }

            // Harfleri dahil et
            if (letters)
            {
                pool += "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            }

            // Eğer hiçbir seçenek yok ise, rastgele üretemeyiz => boş string.
            if (string.IsNullOrEmpty(pool))
            {
                return "";
            }

            // Standart .NET 4.x random
            Random rng;
            lock (tohumUreteci) { rng = new Random(tohumUreteci.Next()); }

            // Üretilecek karakter dizisi
            char[] result = new char[length];
            // A length of 0 returns an empty string. A negative length already throws when the
            // array is created.
            for (int i = 0; i < length; i++)
            {
                // pool içinden rastgele bir karakter seç
                int index = rng.Next(pool.Length);
                // Next(n) returns 0 to n-1, so the index always falls inside the pool.
                result[i] = pool[index];
            }

            return new string(result);
        }

        /// <summary>
        /// yeni_urun_kodlari tablosunda verilen platform/magaza/tedarikci/yeniUrunKodu var mı diye bakar.
        /// </summary>
        internal static bool ProductCodeExists(
            SQLiteConnection cn,
            SQLiteTransaction tr,
            string platformX,
            string magazaX,
            string tedarikciX,
            string newCode
        )
        {
            // SQL sorgusu
            string sqliteSelect = "\nSELECT COUNT(*) \nFROM yeni_urun_kodlari\nWHERE platform = @platform\n  AND magaza   = @magaza\n  AND tedarikci= @tedarikci\n  AND yeni_urun_kodu = @code";

            // The query runs inside the caller's transaction on the same connection.
            using (var cmd = new SQLiteCommand(sqliteSelect, cn, tr))
            {
                cmd.Parameters.AddWithValue("@platform", platformX);
                cmd.Parameters.AddWithValue("@magaza", magazaX);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikciX);
                cmd.Parameters.AddWithValue("@code", newCode);

                var countVal = cmd.ExecuteScalar();
                // SQLite returns COUNT(*) as a 64-bit integer, so it unboxes directly to long.
                long count = (countVal != null) ? (long)countVal : 0;
                return (count > 0);
            }
        }
    }
}
