/*
 * Holds one product as plain text properties, so any numeric conversion of stock, VAT, price,
 * currency, size or warranty values has to happen wherever the values are read. Images and
 * categories get ten fixed numbered slots each, and per-variant data goes in a separate list.
 */
using System.Collections.Generic;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// One product read from a supplier's XML feed (GorevKuyruguYoneticisi), its values as the
    /// feed gives them; the fields follow Ana_form.XmlAlanEslestirme.
    /// </summary>
    public class ProductDto
    {
        public string UrunKodu { get; set; }
        public string UrunAdi { get; set; }
        public string UrunAciklama { get; set; }
        public string Barkod { get; set; }
        public string Marka { get; set; }
        /// <summary>
        /// Stock is kept as a string like every other feed value, so a value such as "12" or ""
        /// stays unchecked until a consumer parses it.
        /// </summary>
        public string Stok { get; set; }
        public string KdvOrani { get; set; }
        public string Fiyat { get; set; }
        public string PiyasaFiyati { get; set; }
        public string DovizDegeri { get; set; }
        public string Desi { get; set; }
        public string Renk { get; set; }
        public string Beden { get; set; }
        public string En { get; set; }
        public string Boy { get; set; }
        public string Yukseklik { get; set; }
        public string GarantiSuresi { get; set; }
        public string GarantiTipi { get; set; }
        /// <summary>
        /// Image slots run Resim1 through Resim10; a feed with more than ten images has no slot for
        /// the rest.
        /// </summary>
        public string Resim1 { get; set; }
        public string Resim2 { get; set; }
        public string Resim3 { get; set; }
        public string Resim4 { get; set; }
        public string Resim5 { get; set; }
        public string Resim6 { get; set; }
        public string Resim7 { get; set; }
        public string Resim8 { get; set; }
        public string Resim9 { get; set; }
        public string Resim10 { get; set; }
        public string Kategori1 { get; set; }
        public string Kategori2 { get; set; }
        public string Kategori3 { get; set; }
        public string Kategori4 { get; set; }
        public string Kategori5 { get; set; }
        public string Kategori6 { get; set; }
        public string Kategori7 { get; set; }
        public string Kategori8 { get; set; }
        public string Kategori9 { get; set; }
        public string Kategori10 { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add variants or loop over them without a null
        /// check unless someone assigns null.
        /// </summary>
        public List<Ana_form.VaryantDto> Varyants { get; set; } = new List<Ana_form.VaryantDto>();
    }
}
