/*
 * Sets up the shared store-entry form for Pazarama with name, id, key and secret fields, and
 * checks the key and secret by requesting a token before saving.
 */
using System;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>Pazarama mağazaları: API anahtarları önce Pazarama token servisinde denenir.</summary>
    public class Pazarama_magaza_ekle : PazaryeriMagazaEkleFormu
    {
        public Pazarama_magaza_ekle() : base("Pazarama", "pazarama", "magaza_adi|Mağaza Adı", "magaza_id|Mağaza ID", "api_key|API Key", "api_secret_key|API Secret") { }

        protected override async Task<string> DogrulaAsync()
        {
            try
            {
                // A successful check also leaves the token cached under this key and secret.
                await PazaramaTokenManager.GetTokenAsync(Deger("api_key"), Deger("api_secret_key"));
                // Null tells EkleAsync the check passed. Any exception, such as an HTTP refusal or
                // a missing token, is returned as the reason shown to the user.
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }
    }
}
