/*
 * Builds a one-line text summary of the user's marketplace stores and how many days are left on
 * each store's subscription. For most marketplaces, MagazaDataReader sends a POST to that
 * marketplace's endpoint through its own bearer-authorized HttpClient and reads the JSON reply as
 * dynamic. It then adds one (platform, store name, remaining days) tuple for each entry in the
 * reply's magazalar array. Amazon is fetched through OturumServisi.TokenluPostAsync instead, and
 * only stores whose durum is empty or "bagli" are kept. All tuples are sorted by remaining days
 * and joined into one string, and failures are returned as text rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Dynamic;
using System.Data.SQLite;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using p = Opencart_Pazaryeri_Entegrasyonu.Properties;
using s = Opencart_Pazaryeri_Entegrasyonu.Services;
using System.Net;



namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Each instance owns one HttpClient, and FetchMagazaDetailsAsync reuses it for every request
    /// except the Amazon one.
    /// </summary>
    public class MagazaDataReader
    {
        /// <summary>
        /// The bearer token is read from GlobalSettings.Token once, in the constructor, so a token
        /// changed later is not seen by an existing instance.
        /// </summary>
        private readonly HttpClient client;

        public MagazaDataReader()
        {
            client = new HttpClient();
            // Clearing the default headers first leaves Authorization as the only default header
            // sent with each request from this client.
            client.DefaultRequestHeaders.Clear();
            // Bearer token ekliyoruz
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
        }

        /// <summary>
        /// The requests run one after another, each awaited before the next. The first five
        /// platforms have no guard of their own, so an exception in any of them jumps to the outer
        /// catch and skips every platform after it. The last four each have their own try/catch, so
        /// a failure there drops only that platform.
        /// </summary>
        public async Task<string> FetchMagazaDetailsAsync()
        {
            try
            {
                // Kalan is the number of whole days left on the subscription, clamped so it never
                // goes below 0.
                List<(string Platform, string Isim, int Kalan)> allMagazalar = new List<(string, string, int)>();

                string fetchHepsiburadaUrl = "https://panel.example/opencart_pazaryeri_entegrasyonu/fetch_hepsiburada_magaza.php";
                string fetchTrendyolUrl = "https://panel.example/opencart_pazaryeri_entegrasyonu/fetch_trendyol_magaza.php";
                string fetchPttavmUrl = "https://panel.example/opencart_pazaryeri_entegrasyonu/pttavm/fetch_pttavm_magaza.php";
                string fetchPazaramaUrl = "https://panel.example/opencart_pazaryeri_entegrasyonu/pazarama/fetch_pazarama_magaza.php";
                string fetchN11Url = "https://panel.example/opencart_pazaryeri_entegrasyonu/n11/fetch_n11_magaza.php";

                // The same dynamic variable is reused for the Hepsiburada, Trendyol, PTTAVM,
                // Pazarama and N11 replies.
                dynamic result;
                // The request has no body, so only the client's default Authorization header goes
                // with it.
                var responseHepsi = await client.PostAsync(fetchHepsiburadaUrl, null);
                // The response variable is reassigned for each platform, and each using block
                // disposes the response that was assigned just before it.
                using (responseHepsi)
                {
                    // The HTTP status code is not checked. A body that is not valid JSON makes
                    // deserialization throw, which lands in the outer catch.
                    result = JsonConvert.DeserializeObject<dynamic>(await responseHepsi.Content.ReadAsStringAsync());
                    if (result != null && result.success)
                    {
                        foreach (var m in result.magazalar)
                        {
                            // DateTime.Parse uses the current culture, and an unparseable or
                            // missing date throws.
                            var ab = DateTime.Parse((string)m.abonelik_bitis_tarihi);
                            // Taking .Date on both sides ignores the time of day. For example, an
                            // end date of tomorrow at 09:00 gives 1, today gives 0, and yesterday
                            // gives -1, which the next line clamps to 0.
                            int kalan = (ab.Date - DateTime.Now.Date).Days;
                            if (kalan < 0) kalan = 0;
                            allMagazalar.Add(("Hepsiburada", (string)m.magaza_adi, kalan));
                        }
                    }
                }


                // The same parse, compute and clamp steps as the Hepsiburada block, tagged
                // "Trendyol".
                responseHepsi = await client.PostAsync(fetchTrendyolUrl, null);
                using (responseHepsi)
                {
                    result = JsonConvert.DeserializeObject<dynamic>(await responseHepsi.Content.ReadAsStringAsync());
                    if (result != null && result.success)
                    {
                        foreach (var m in result.magazalar)
                        {
                            var ab = DateTime.Parse((string)m.abonelik_bitis_tarihi);
                            int kalan = (ab.Date - DateTime.Now.Date).Days;
                            if (kalan < 0) kalan = 0;
                            allMagazalar.Add(("Trendyol", (string)m.magaza_adi, kalan));
                        }
                    }
                }

                // Same steps, tagged "PTTAVM".
                responseHepsi = await client.PostAsync(fetchPttavmUrl, null);
                using (responseHepsi)
                {
                    result = JsonConvert.DeserializeObject<dynamic>(await responseHepsi.Content.ReadAsStringAsync());
                    if (result != null && result.success)
                    {
                        foreach (var m in result.magazalar)
                        {
                            var ab = DateTime.Parse((string)m.abonelik_bitis_tarihi);
                            int kalan = (ab.Date - DateTime.Now.Date).Days;
                            if (kalan < 0) kalan = 0;
                            allMagazalar.Add(("PTTAVM", (string)m.magaza_adi, kalan));
                        }
                    }
                }


                // Same steps, tagged "Pazarama".
                responseHepsi = await client.PostAsync(fetchPazaramaUrl, null);
                using (responseHepsi)
                {
                    result = JsonConvert.DeserializeObject<dynamic>(await responseHepsi.Content.ReadAsStringAsync());
                    if (result != null && result.success)
                    {
                        foreach (var m in result.magazalar)
                        {
                            var ab = DateTime.Parse((string)m.abonelik_bitis_tarihi);
                            int kalan = (ab.Date - DateTime.Now.Date).Days;
                            if (kalan < 0) kalan = 0;
                            allMagazalar.Add(("Pazarama", (string)m.magaza_adi, kalan));
                        }
                    }
                }

                // Same steps, tagged "N11". This is the last platform whose failure aborts the
                // whole method.
                responseHepsi = await client.PostAsync(fetchN11Url, null);
                using (responseHepsi)
                {
                    result = JsonConvert.DeserializeObject<dynamic>(await responseHepsi.Content.ReadAsStringAsync());
                    if (result != null && result.success)
                    {
                        foreach (var m in result.magazalar)
                        {
                            var ab = DateTime.Parse((string)m.abonelik_bitis_tarihi);
                            int kalan = (ab.Date - DateTime.Now.Date).Days;
                            if (kalan < 0) kalan = 0;
                            allMagazalar.Add(("N11", (string)m.magaza_adi, kalan));
                        }
                    }
                }
                // === İDEFİX ===
                try
                {
                    // From here on, each platform is wrapped in an empty catch. A network, JSON or
                    // date error leaves no trace and simply adds no rows for that platform.
                    string fetchIdefixUrl = "https://panel.example/opencart_pazaryeri_entegrasyonu/idefix/fetch_idefix_magaza.php";
                    using (var responseIdef = await client.PostAsync(fetchIdefixUrl, null))
                    {
                        dynamic ri = JsonConvert.DeserializeObject<dynamic>(await responseIdef.Content.ReadAsStringAsync());
                        if (ri != null && ri.success)
                        {
                            foreach (var m in ri.magazalar)
                            {
                                var ab = DateTime.Parse((string)m.abonelik_bitis_tarihi);
                                int kalan = (ab.Date - DateTime.Now.Date).Days;
                                if (kalan < 0) kalan = 0;
                                allMagazalar.Add(("İdefix", (string)m.magaza_adi, kalan));
                            }
                        }
                    }
                }
                catch { }

                // === CİÇEKSEPETİ ===
                try
                {
                    // Same pattern as İdefix, tagged "ÇiçekSepeti".
                    string fetchCsUrl = "https://panel.example/opencart_pazaryeri_entegrasyonu/ciceksepeti/fetch_ciceksepeti_magaza.php";
                    using (var responseCs = await client.PostAsync(fetchCsUrl, null))
                    {
                        dynamic rc = JsonConvert.DeserializeObject<dynamic>(await responseCs.Content.ReadAsStringAsync());
                        if (rc != null && rc.success)
                        {
                            foreach (var m in rc.magazalar)
                            {
                                var ab = DateTime.Parse((string)m.abonelik_bitis_tarihi);
                                int kalan = (ab.Date - DateTime.Now.Date).Days;
                                if (kalan < 0) kalan = 0;
                                allMagazalar.Add(("ÇiçekSepeti", (string)m.magaza_adi, kalan));
                            }
                        }
                    }
                }
                catch { }

                // === TRENDRUUM ===
                try
                {
                    // Same pattern, tagged "Trendruum".
                    string fetchRuumUrl = "https://panel.example/opencart_pazaryeri_entegrasyonu/trendruum/fetch_trendruum_magaza.php";
                    using (var responseRuum = await client.PostAsync(fetchRuumUrl, null))
                    {
                        dynamic rr = JsonConvert.DeserializeObject<dynamic>(await responseRuum.Content.ReadAsStringAsync());
                        if (rr != null && rr.success)
                        {
                            foreach (var m in rr.magazalar)
                            {
                                var ab = DateTime.Parse((string)m.abonelik_bitis_tarihi);
                                int kalan = (ab.Date - DateTime.Now.Date).Days;
                                if (kalan < 0) kalan = 0;
                                allMagazalar.Add(("Trendruum", (string)m.magaza_adi, kalan));
                            }
                        }
                    }
                }
                catch { }

                // === AMAZON ===
                try
                {
                    // Amazon goes through OturumServisi.TokenluPostAsync rather than this class's
                    // client, and the reply comes back as a raw string that is deserialized here.
                    var amazonRaw = await OturumServisi.TokenluPostAsync(
                        "https://api-service.example/amazon/fetch_amazon_magaza.php");
                    dynamic ra = JsonConvert.DeserializeObject<dynamic>(amazonRaw);
                    if (ra != null && ra.success)
                    {
                        foreach (var m in ra.magazalar)
                        {
                            // A missing or null durum is turned into an empty string. Empty or
                            // "bagli" stores are listed, and any other value, for example a
                            // disconnected state, is left out.
                            string durum = (string)(m.durum ?? "");
                            if (string.IsNullOrEmpty(durum) || durum == "bagli") // null/bos => bagli sayılır
                            {
                                var ab = DateTime.Parse((string)m.abonelik_bitis_tarihi);
                                int kalan = (ab.Date - DateTime.Now.Date).Days;
                                if (kalan < 0) kalan = 0;
                                allMagazalar.Add(("Amazon", (string)m.magaza_adi, kalan));
                            }
                        }
                    }
                }
                catch { }
                // Kalan gün sayısına göre sıralama
                allMagazalar = allMagazalar.OrderBy(m => m.Kalan).ToList();

                // The OrderBy above is stable, so stores with the same Kalan keep their fetch
                // order, with Hepsiburada first and Amazon last. The smallest remaining days come
                // first.
                var sb = new StringBuilder();
                foreach (var m in allMagazalar)
                {
                    // Each entry looks like "Trendyol: StoreName (3 gün)" followed by four spaces,
                    // so the returned string also ends with those spaces.
                    sb.AppendFormat("{0}: {1} ({2} gün)    ", m.Platform, m.Isim, m.Kalan);
                }
                // If no platform added a row, whether because the lists were empty or every
                // guarded call failed, a fixed "no records" message is returned instead of an
                // empty string.
                return sb.Length > 0 ? sb.ToString() : "Kayıt bulunamadı.";
            }
            catch (Exception ex)
            {
                // Any rows already collected are discarded, and the caller receives only the
                // exception message with a "Hata: " prefix.
                return "Hata: " + ex.Message;
            }
        }
    }
}
