using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Kullanıcının İdefix mağazalarını (magaza_adi, magaza_id ve API anahtarları) oturum anahtarıyla
    /// sunucudan çeker. Yanıt JSON metni olarak döner: { success, magazalar: [...] }.
    /// </summary>
    public class IdefixMagazaManager
    {
        private const string MagazaListesiUrl = "https://panel.example/opencart_pazaryeri_entegrasyonu/idefix/fetch_idefix_magaza.php";

        private readonly HttpClient _client;

        public IdefixMagazaManager(HttpClient client)
        {
            _client = client;
        }

        /// <summary>Kullanıcının bütün İdefix mağazaları (abonelik durumuna bakılmaz).</summary>
        public async Task<string> FetchRawIdefixMagazaDetailsAsync()
        {
            using (var istek = new HttpRequestMessage(HttpMethod.Post, MagazaListesiUrl))
            {
                istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token ?? string.Empty);
                using (var yanit = await _client.SendAsync(istek).ConfigureAwait(false))
                    return await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }
    }
}
