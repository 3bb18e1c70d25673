using System.Net.Http;
using System.Threading.Tasks;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// PttAVM mağazalarını (kullanici_adi, sifre, magaza_adi) oturum anahtarıyla sunucudan
    /// çeker. Yanıt JSON metni olarak döner: { success, magazalar: [...] }. İstekler oturum
    /// servisinden (token, yeniden deneme) gider.
    /// </summary>
    public class PttavmMagazaManager
    {
        private const string MagazaListesiUrl = "https://panel.example/opencart_pazaryeri_entegrasyonu/pttavm/fetch_pttavm_magaza.php";
        private const string AbonelikKontrolUrl = "https://panel.example/opencart_pazaryeri_entegrasyonu/pttavm/pttavm_aboneligi_bitmemis_magazalar.php";

        public PttavmMagazaManager(HttpClient client)
        {
        }

        /// <summary>Aboneliği bitmemiş mağazalar.</summary>
        public Task<string> FetchNonExpiredPttavmMagazaDetailsAsync() => OturumServisi.TokenluPostAsync(AbonelikKontrolUrl);

        /// <summary>Kullanıcının bütün PttAVM mağazaları (abonelik durumuna bakılmaz).</summary>
        public Task<string> FetchRawPttavmMagazaDetailsAsync() => OturumServisi.TokenluPostAsync(MagazaListesiUrl);
    }
}
