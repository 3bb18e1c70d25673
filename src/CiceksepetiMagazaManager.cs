using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Kullanıcının ÇiçekSepeti mağazalarını (magaza_adi, magaza_id ve API anahtarları) oturum anahtarıyla
    /// sunucudan çeker. Yanıt JSON metni olarak döner: { success, magazalar: [...] }.
    /// </summary>
    public class CiceksepetiMagazaManager
    {
        private const string MagazaListesiUrl = "https://panel.example/opencart_pazaryeri_entegrasyonu/ciceksepeti/fetch_ciceksepeti_magaza.php";

        private readonly HttpClient _client;

        public CiceksepetiMagazaManager(HttpClient client)
        {
            _client = client;
        }

        /// <summary>Kullanıcının bütün ÇiçekSepeti mağazaları (abonelik durumuna bakılmaz).</summary>
        public async Task<string> FetchRawCiceksepetiMagazaDetailsAsync()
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
