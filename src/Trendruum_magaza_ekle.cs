/*
 * A store-add form for Client ID and Client Secret. DogrulaAsync tries a sign-in with them and
 * keeps the seller id. Govde then sends that id as magaza_id, so it must run after a successful
 * DogrulaAsync, or magaza_id is null.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Trendruum mağazaları: Client ID / Client Secret önce Trendruum girişinde denenir; mağaza kimliği
    /// /auth/me yanıtındaki satıcı kimliğidir.
    /// </summary>
    public class Trendruum_magaza_ekle : PazaryeriMagazaEkleFormu
    {
        private string _saticiId;

        public Trendruum_magaza_ekle() : base("Trendruum", "trendruum", "magaza_adi|Mağaza Adı", "api_key|Client ID", "api_secret_key|Client Secret") { }

        protected override async Task<string> DogrulaAsync()
        {
            try
            {
                _saticiId = await new TrendruumApiClient(Deger("api_key"), Deger("api_secret_key")).SaticiKimligiAsync();
                // null means the check passed; otherwise the masked error text is returned as the
                // message.
                return null;
            }
            catch (Exception ex) { return GunlukMaskesi.Maskele(ex.Message); }
        }

        protected override JObject Govde()
        {
            var g = base.Govde();
            g["magaza_id"] = _saticiId;
            return g;
        }
    }
}
