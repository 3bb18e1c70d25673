/*
 * Both public methods POST an empty request to a fixed server address, one listing only stores
 * with an unexpired subscription and the other listing all of them. Each returns the response body
 * as text for the caller to parse.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Hepsiburada mağazalarını (magaza_id, servis_anahtari, magaza_adi) oturum anahtarıyla sunucudan
    /// çeker. Yanıt JSON metni olarak döner: { success, magazalar: [...] }.
    /// </summary>
    public class HepsiburadaMagazaManager
    {
        private const string MagazaListesiUrl = "https://panel.example/opencart_pazaryeri_entegrasyonu/fetch_hepsiburada_magaza.php";
        private const string AbonelikKontrolUrl = "https://panel.example/opencart_pazaryeri_entegrasyonu/hepsiburada_aboneligi_bitmemis_magazalar.php";

        private readonly HttpClient _client;

        public HepsiburadaMagazaManager(HttpClient client)
        {
            // The HttpClient belongs to the caller and is not disposed here.
            _client = client;
        }

        /// <summary>Aboneliği bitmemiş mağazalar.</summary>
        public Task<string> FetchNonExpiredHepsiburadaMagazaDetailsAsync()
        {
            return PostAsync(AbonelikKontrolUrl);
        }

        /// <summary>Kullanıcının bütün Hepsiburada mağazaları (abonelik durumuna bakılmaz).</summary>
        public Task<string> FetchRawHepsiburadaMagazaDetailsAsync()
        {
            return PostAsync(MagazaListesiUrl);
        }

        private async Task<string> PostAsync(string url)
        {
            using (var istek = new HttpRequestMessage(HttpMethod.Post, url))
            {
                // A missing session token is sent as an empty bearer value.
                istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token ?? string.Empty);
                // The body is returned whatever the status code, and ConfigureAwait(false) lets
                // the continuation run without returning to the caller's thread.
                using (var yanit = await _client.SendAsync(istek).ConfigureAwait(false))
                    return await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }
    }
}
