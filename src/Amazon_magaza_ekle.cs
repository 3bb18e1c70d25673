namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Amazon mağazaları: kayıtlı mağazaların listesi ve yeni mağazanın bağlanması. Satıcı kimliği ile
    /// SP-API yetkilendirmesinde alınan LWA refresh token merkeze kaydedilir; access token merkezden alınır
    /// (AmazonMagazaManager.AccessTokenAlAsync).
    /// </summary>
    public class Amazon_magaza_ekle : PazaryeriMagazaEkleFormu
    {
        public Amazon_magaza_ekle() : base("Amazon", "amazon", "magaza_adi|Mağaza Adı", "magaza_id|Satıcı Kimliği (Seller ID)", "refresh_token|Refresh Token") { }
    }
}
