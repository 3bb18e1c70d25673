/*
 * Writes developer log lines to a separate file for each day, named from the local date, in a
 * "gunluk" folder under Application.StartupPath, with the local time at the start of each line.
 * Each line first goes through GunlukMaskesi.Maskele. A line longer than the limit is cut and
 * marked with its original length. Once the day's file is over the size cap, later lines are
 * dropped. Every exception is caught, so a call to Yaz never throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Data;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public static class GelistiriciGunlugu
    {
        /// <summary>
        /// Makes the folder check, the size check and the append one step, so lines written from
        /// several threads do not interleave.
        /// </summary>
        private static readonly object _kilit = new object();
        private const int SatirSiniri = 20000;
        /// <summary>
        /// The cap is 50 MiB (52,428,800 bytes). The size is checked before writing, so a file can
        /// go over the cap by one line.
        /// </summary>
        private const long DosyaSiniri = 50L * 1024 * 1024;

        /// <summary>
        /// Yaz as a delegate, so it can be passed wherever an Action&lt;string&gt; logger is
        /// expected.
        /// </summary>
        public static readonly Action<string> Log = Yaz;

        public static void Yaz(string satir)
        {
            if (string.IsNullOrEmpty(satir))
                return;
            try
            {
                var temiz = GunlukMaskesi.Maskele(satir);
                // A 25,000-character line keeps its first 20,000 characters. The note reports the
                // length of the line before masking, not after.
                if (temiz != null && temiz.Length > SatirSiniri)
                    temiz = temiz.Substring(0, SatirSiniri) + "… (" + satir.Length + " karakter, kısaltıldı)";
                var simdi = DateTime.Now;
                var klasor = Path.Combine(Application.StartupPath, "gunluk");
                var dosya = Path.Combine(klasor, "gelistirici_" +
                    simdi.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                var satirFormati = simdi.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + temiz +
                    Environment.NewLine;
                lock (_kilit)
                {
                    if (!Directory.Exists(klasor))
                        Directory.CreateDirectory(klasor);
                    var bilgi = new FileInfo(dosya);
                    // Once the file is past the cap, every later line for that day is dropped.
                    if (bilgi.Exists && bilgi.Length > DosyaSiniri)
                        return;
                    File.AppendAllText(dosya, satirFormati, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }
}
