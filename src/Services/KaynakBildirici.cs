/*
 * Sends the local product source list to a remote endpoint. GonderAsync reads the urun_kaynaklari
 * rows on a thread-pool thread through YerelKaynaklariOku, wraps them as
 * {"action":"kaydet","kaynaklar":[...]} and posts the compact JSON with
 * OturumServisi.TokenluPostAsync. Nothing is sent when no usable row exists. Any exception,
 * whether from the database or the request, is swallowed, and the response is not read.
 */
using System;
using System.Data.SQLite;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>Yerel <c>urun_kaynaklari</c> tablosundaki kaynak listesini (ad, link, aktiflik) buluta gonderir.</summary>
    internal static class KaynakBildirici
    {
        const string Uc = "https://www.kaynak-sunucu.example/opencart_pazaryeri_entegrasyonu/urun_kaynaklari.php";

        /// <summary>Yerel kaynak listesini bulut ucuna gonderir. Hata sessizce yutulur: bu rapor akisi bozmamali.</summary>
        public static async Task GonderAsync()
        {
            try
            {
                // SQLite okumasi UI is parcacigini kilitlemesin diye ayri is parcacigina bindir.
                var kaynaklar = await Task.Run(() => YerelKaynaklariOku());
                if (kaynaklar == null || kaynaklar.Count == 0) { return; }
                var zarf = new JObject { ["action"] = "kaydet", ["kaynaklar"] = kaynaklar };
                await OturumServisi.TokenluPostAsync(Uc, zarf.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch { }
        }

        /// <summary>Yerel <c>urun_kaynaklari</c> tablosundan ad/link/aktiflik okur; adi ve linki bos satirlari atlar.</summary>
        static JArray YerelKaynaklariOku()
        {
            var liste = new JArray();
            // The relative database path resolves against the process working directory. WAL
            // journaling and a busy timeout let the read wait for other writers instead of failing
            // at once.
            using (var con = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                con.Open();
                using (var cmd = new SQLiteCommand(
                    "SELECT kaynak_adi, kaynak_linki, aktif_pasif FROM urun_kaynaklari", con))
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // NULL and whitespace-only values become empty strings, so a row is
                        // dropped only when both its name and link are blank. aktif_pasif is sent
                        // as the stored text, not as a number or boolean.
                        string ad = rd["kaynak_adi"] == DBNull.Value ? "" : (rd["kaynak_adi"].ToString() ?? "").Trim();
                        string url = rd["kaynak_linki"] == DBNull.Value ? "" : (rd["kaynak_linki"].ToString() ?? "").Trim();
                        if (ad.Length == 0 && url.Length == 0) { continue; }
                        liste.Add(new JObject
                        {
                            ["kaynak_adi"] = ad,
                            ["kaynak_linki"] = url,
                            ["aktif_pasif"] = rd["aktif_pasif"] == DBNull.Value ? "" : (rd["aktif_pasif"].ToString() ?? "").Trim()
                        });
                    }
                }
            }
            return liste;
        }
    }
}
