using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>Bir para birimi icin kur kaydi.</summary>
    internal sealed class DovizBilgisi
    {
        public string Kod { get; set; }
        public string Isim { get; set; }
        /// <summary>
        /// BirimKur treats 0 or less as 1. For example, Birim 100 with Satis 25.00 gives 0.25 per
        /// unit.
        /// </summary>
        public int Birim { get; set; }
        public decimal Satis { get; set; }

        /// <summary>1 birimin kuru; <c>Birim</c> 1 veya altindaysa <c>Satis</c> aynen.</summary>
        public decimal BirimKur => Birim <= 1 ? Satis : Satis / Birim;
    }

    /// <summary>Kur listesi ve cekim durumu.</summary>
    internal sealed class DovizKurlari
    {
        /// <summary>Ardisik basarisiz cekim sayisi.</summary>
        public int ArdisikHata { get; set; }
        /// <summary>
        /// BugunAlindi matches SonBasari's prefix against the local date, so the empty default
        /// reads as not fetched today.
        /// </summary>
        public string TcmbTarihi { get; set; } = "";
        /// <summary>Son basarili cekimin zamani ("yyyy-MM-dd" ile baslar).</summary>
        public string SonBasari { get; set; } = "";
        /// <summary>Son basarili cekim bugun yapildiysa true.</summary>
        public bool BugunAlindi => SonBasari.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), StringComparison.Ordinal);
        /// <summary>Para birimi koduna gore kurlar (buyuk/kucuk harf duyarsiz).</summary>
        public Dictionary<string, DovizBilgisi> Kurlar { get; } = new Dictionary<string, DovizBilgisi>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Urun fiyatlarinin doviz cevirisinin sonucu.
    /// </summary>
    internal sealed class DovizCevirmeSonucu
    {
        /// <summary>
        /// Has no initializer and stays null until assigned.
        /// </summary>
        public List<ProductDto> Urunler { get; set; }
        public string Durum { get; set; }
        /// <summary>
        /// A result counts as successful until it is set to false.
        /// </summary>
        public bool Basarili { get; set; } = true;
        /// <summary>
        /// Get-only and created with the object, so it is never null.
        /// </summary>
        public List<string> Gunluk { get; } = new List<string>();
    }
}
