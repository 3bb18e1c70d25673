namespace Opencart_Pazaryeri_Entegrasyonu
{
    // Ana pencerenin, türleri başka bölümlerin dosyalarında duran alanları (ANA_FORM1.cs'teki
    // menü işleyicileri ve servisler kullanır). Derleme dosyasında yalnız tüm bölümlerle derlenir.
    public partial class Ana_form
    {
        private HepsiburadaOtomatikStokVeFiyatGuncelleme _autoUpdater;
        private Site_siparisleri Site_siparisleri;
        private Urun_listesi Urunler_formu;
        private Urun_bazli_kategori_eslestirme Kategori_islemleri;
        private Marka_eslestirme Markalar;
        private Trendyol_magaza_ekle Trendyol_magaza_ekle;
        private Trendyol_urun_bazli_eslestirmecs Trendyol_urun_bazli_eslestirmecs;
    }
}
