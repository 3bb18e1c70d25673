namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Oturum boyunca paylaşılan değerler. Token, giriş (Uye_giris / OturumServisi) sonrası yazılır
    /// ve sunucuya giden her istekle taşınır.
    /// </summary>
    public static class GlobalSettings
    {
        public static string Token { get; set; }
    }
}
