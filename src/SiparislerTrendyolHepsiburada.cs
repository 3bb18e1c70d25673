/*
 * Two thin order windows, one per marketplace, built on PazaryeriSiparisleriFormu. Each passes the
 * platform name and its status codes to the base and fetches stores and orders through its own
 * fetcher. Each casts the untyped objects the base hands back to that platform's item types. Ozet
 * builds the one-line list text: date, order number, Turkish status and total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>Trendyol siparişleri (TrendyolSiparisCek); Trendyol en fazla 14 günlük aralığa izin verir.</summary>
    public class TrendyolSiparisler : PazaryeriSiparisleriFormu
    {
        private readonly TrendyolSiparisCek _cek = new TrendyolSiparisCek();

        /// <summary>
        /// The strings after the platform name are the status codes given to the base form.
        /// </summary>
        public TrendyolSiparisler() : base("Trendyol", "Created", "Picking", "Invoiced", "Shipped", "Delivered", "Cancelled", "UnDelivered", "Returned")
        {
            // Today minus 13 days through today spans 14 calendar days, within the range stated in
            // the summary.
            dtBaslangic.Value = DateTime.Today.AddDays(-13);
        }

        protected override async Task<IEnumerable<object>> MagazalarAsync() => await _cek.MagazalariGetirAsync(GlobalSettings.Token);

        /// <summary>
        /// magaza must be a TrendyolMagazaItem; any other object throws InvalidCastException.
        /// </summary>
        protected override async Task<IEnumerable<object>> SiparislerAsync(object magaza, DateTime baslangic, DateTime bitis, string durum)
            => await _cek.SiparisleriGetirAsync((TrendyolMagazaItem)magaza, baslangic, bitis, durum);

        protected override string Formatla(object siparis) => TrendyolSiparisCek.SiparisFormatla((TrendyolSiparisItem)siparis);

        protected override string Ozet(object siparis)
        {
            // The Trendyol date goes through SiparisTarihiniCevir before formatting, whereas the
            // Hepsiburada OrderDate is formatted directly.
            var s = (TrendyolSiparisItem)siparis;
            // N2 follows the current culture, so 1234.5 shows as "1.234,50" under Turkish settings
            // and "1,234.50" under English ones.
            return TrendyolSiparisCek.SiparisTarihiniCevir(s.OrderDate).ToString("dd.MM.yyyy HH:mm") + "  " + s.OrderNumber + "  "
                + TrendyolSiparisCek.SiparisDurumunuTurkcelestir(s.Status) + "  " + s.TotalPrice.ToString("N2") + " TL";
        }
    }

    /// <summary>Hepsiburada siparişleri (HepsiburadaSiparisCek).</summary>
    public class HepsiburadaSiparisler : PazaryeriSiparisleriFormu
    {
        private readonly HepsiburadaSiparisCek _cek = new HepsiburadaSiparisCek();

        /// <summary>
        /// No start-date default is set here, so the base form's value stands.
        /// </summary>
        public HepsiburadaSiparisler() : base("Hepsiburada", "Open", "Packaged", "Shipped", "Delivered", "Cancelled") { }

        protected override async Task<IEnumerable<object>> MagazalarAsync() => await _cek.MagazalariGetirAsync(GlobalSettings.Token);

        protected override async Task<IEnumerable<object>> SiparislerAsync(object magaza, DateTime baslangic, DateTime bitis, string durum)
            => await _cek.SiparisleriGetirAsync((HepsiburadaMagazaItem)magaza, baslangic, bitis, durum);

        protected override string Formatla(object siparis) => HepsiburadaSiparisCek.SiparisFormatla((HepsiburadaSiparisItem)siparis);

        protected override string Ozet(object siparis)
        {
            var s = (HepsiburadaSiparisItem)siparis;
            return s.OrderDate.ToString("dd.MM.yyyy HH:mm") + "  " + s.OrderNumber + "  "
                + HepsiburadaSiparisCek.SiparisDurumunuTurkcelestir(s.Status) + "  " + s.TotalPrice.ToString("N2") + " TL";
        }
    }
}
