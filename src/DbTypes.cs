/*
 * Plain property holders for a product and its variants: each DbProduct carries image strings and
 * a list of DbVariant entries, and no value is checked.
 */
using System.Collections.Generic;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public class DbProduct
    {
        public string Barkod { get; set; }
        public string UrunAdi { get; set; }
        public string Aciklama { get; set; }
        public int Stok { get; set; }
        public decimal Desi { get; set; }
        public decimal KDVli { get; set; }
        /// <summary>
        /// Nullable, so a product can have no rate at all, while the other numeric fields default
        /// to zero.
        /// </summary>
        public int? KdvOrani { get; set; }
        public string KategoriYolu { get; set; }
        public int KategoriId { get; set; }
        public string Marka { get; set; }
        public List<string> Resimler { get; set; }
        /// <summary>
        /// Both lists stay null unless assigned, so check before iterating.
        /// </summary>
        public List<DbVariant> VaryantListesi { get; set; }
    }

    public class DbVariant
    {
        public string Barkod { get; set; }
        public int Stok { get; set; }
        public decimal Fiyat { get; set; }
        /// <summary>
        /// A variant holds at most two heading and value pairs.
        /// </summary>
        public string Baslik1 { get; set; }
        public string Deger1 { get; set; }
        public string Baslik2 { get; set; }
        public string Deger2 { get; set; }
    }
}
