using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Bir pazaryerinin müşteri soruları kaynağı: mağazalar, bekleyen sorular, ayrıntı, cevap gönderme
    /// ve cevap durumu. PazaryeriSoruKaynaklari.Hepsi her pazaryeri için birini tutar.
    /// </summary>
    public interface IPazaryeriSoruKaynagi
    {
        string Pazaryeri { get; }
        string GorunenAd { get; }
        string KodPlatformu { get; }
        Task<List<SoruMagazasi>> MagazalariGetirAsync(CancellationToken ct);
        Task<SoruCekimSonucu> BekleyenSorulariGetirAsync(SoruMagazasi magaza, CancellationToken ct);
        Task DetayDoldurAsync(SoruMagazasi magaza, PazaryeriSorusu soru, CancellationToken ct);
        Task UrunBilgisiDoldurAsync(SoruMagazasi magaza, PazaryeriSorusu soru, CancellationToken ct);
        Task<string> CevapGonderAsync(SoruMagazasi magaza, string soruId, string cevap, CancellationToken ct);
        Task<SoruDurumOkuma> SoruDurumuOkuAsync(SoruMagazasi magaza, string soruId, CancellationToken ct);
    }
}
