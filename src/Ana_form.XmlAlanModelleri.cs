/*
 * Reads barcode, stock and price out of a record typed as object, and builds JSON product bodies.
 * A record may be a (string,int,string), (string,int,decimal) or (string,string,string) tuple, or
 * any object read through dynamic members named barcode, stock and price. Each reader falls back
 * to "", 0 or 0 instead of throwing. The file also holds two button handlers that run the same
 * disk-status refresh, and string-only settings and DTO classes for XML field mapping, variants,
 * options and code changes, all nested in Ana_form.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using System.Threading.Tasks;
using System.Data.SQLite;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Linq;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Globalization;
using OfficeOpenXml;
using FuzzySharp;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using System.Data.Common;
namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
		/// <summary>
		/// All three tuple shapes keep the barcode in Item1, where null becomes "" and spaces are
		/// trimmed. For example, (" 869 ", 3, "10") gives "869". Any other object goes through
		/// dynamic binding. A null record or one with no barcode member makes the binder throw, and
		/// the catch returns "". A null barcode value also yields "" through ?. and ??.
		/// </summary>
		internal static string KayittanBarkod(object kayit)
		{
			if (kayit is ValueTuple<string, int, string>)
			{
				return (((ValueTuple<string, int, string>)kayit).Item1 ?? "").Trim();
			}
			if (kayit is ValueTuple<string, int, decimal>)
			{
				return (((ValueTuple<string, int, decimal>)kayit).Item1 ?? "").Trim();
			}
			if (kayit is ValueTuple<string, string, string>)
			{
				return (((ValueTuple<string, string, string>)kayit).Item1 ?? "").Trim();
			}
			try
			{
				return ((dynamic)kayit).barcode?.ToString().Trim() ?? "";
			}
			catch
			{
				return "";
			}
		}
		/// <summary>
		/// The (string,string,string) shape is not checked here, so it falls to the dynamic path. A
		/// ValueTuple has no member named stock, so the binder throws and the result is 0.
		/// Convert.ToInt32 also throws on text such as "abc" or on overflow, which likewise gives
		/// 0.
		/// </summary>
		internal static int KayittanStok(object kayit)
		{
			if (kayit is ValueTuple<string, int, string>)
			{
				return ((ValueTuple<string, int, string>)kayit).Item2;
			}
			if (kayit is ValueTuple<string, int, decimal>)
			{
				return ((ValueTuple<string, int, decimal>)kayit).Item2;
			}
			try
			{
				return Convert.ToInt32(((dynamic)kayit).stock);
			}
			catch
			{
				return 0;
			}
		}
		/// <summary>
		/// The string price is parsed with NumberStyles.Any and the invariant culture. "12.50"
		/// gives 12.50, but a comma is taken as a thousands separator, so "12,50" gives 1250.
		/// </summary>
		internal static decimal KayittanFiyat(object kayit)
		{
			if (kayit is ValueTuple<string, int, string>)
			{
				string item = ((ValueTuple<string, int, string>)kayit).Item3;
				// The TryParse result is ignored, so unparsable text leaves result at 0.
				decimal.TryParse(item ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out var result);
				return result;
			}
			if (kayit is ValueTuple<string, int, decimal>)
			{
				return ((ValueTuple<string, int, decimal>)kayit).Item3;
			}
			// A (string,string,string) record or any object without a price member makes the
			// binder throw, and the catch returns 0. A null price is parsed as "0".
			decimal result2 = default(decimal);
			try
			{
				decimal.TryParse(((dynamic)kayit).price?.ToString() ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out result2);
				return result2;
			}
			catch
			{
				return 0m;
			}
		}
        /// <summary>
        /// ConfigureAwait(true) resumes on the UI thread after the refresh, and
        /// XmlKontrol_btn_Click runs the same refresh.
        /// </summary>
        private async void disk_yenile_btn_Click(object s, System.EventArgs e)
        {
            await DiskDurumunuYenileAsync().ConfigureAwait(true);
        }

        private async void XmlKontrol_btn_Click(object s, System.EventArgs e)
        {
            await DiskDurumunuYenileAsync().ConfigureAwait(true);
        }
        /// <summary>
        /// The per-call values stockCode, adet and satis come from parameters, while the shared
        /// product fields come from veri, so one CsUrunBilgisi can feed several bodies.
        /// deliveryType and deliveryMessageType are fixed at 2 and 5 for every product. A null veri
        /// throws NullReferenceException.
        /// </summary>
        private static JObject UrunJsonuOlustur(string stockCode, int adet, decimal satis, JArray ozellikler, ref CsUrunBilgisi veri)
        {
            return new JObject
            {
                ["productName"] = veri.urunAdi,
                ["mainProductCode"] = veri.mainProductCode,
                ["stockCode"] = stockCode,
                ["categoryId"] = veri.categoryId,
                ["description"] = veri.aciklamaSon,
                ["deliveryType"] = 2,
                ["deliveryMessageType"] = 5,
                ["stockQuantity"] = adet,
                ["salesPrice"] = satis,
                ["images"] = veri.imageArr,
                ["Attributes"] = ozellikler
            };
        }

        // UrunJsonuOlustur'un okuduğu ürün bilgileri (Çiçeksepeti ürün gövdesindeki alanlar).
        private sealed class CsUrunBilgisi
        {
            public string urunAdi;
            public string mainProductCode;
            public long categoryId;
            public string aciklamaSon;
            public JArray imageArr;
        }

    /// <summary>
    /// Every mapping entry is a string, including numeric-looking ones such as StokMinimum,
    /// StokVarsayilan and the decimal separator settings. Any conversion therefore happens where a
    /// value is read.
    /// </summary>
    public class XmlAlanEslestirme
    {
        public string KaynakAdi { get; set; }
        public string KdvDahilMi { get; set; }
        public string KdvOraniXml { get; set; }
        public string KdvOraniElle { get; set; }
        public string UrunKodu { get; set; }
        public string UrunAdi { get; set; }
        public string Aciklama { get; set; }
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
        public string Fiyat { get; set; }
        public string Stok { get; set; }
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
        public string Marka { get; set; }
        public string PiyasaFiyati { get; set; }
        public string Barkod { get; set; }
        public string DesiXml { get; set; }
        public string DesiElle { get; set; }
        public string Renk { get; set; }
        public string Beden { get; set; }
        public string En { get; set; }
        public string Boy { get; set; }
        public string Yukseklik { get; set; }
        public string GarantiSuresi { get; set; }
        public string GarantiTipi { get; set; }
        public string VaryantBasligi1 { get; set; }
        public string VaryantDegeri1 { get; set; }
        public string VaryantBasligi2 { get; set; }
        public string VaryantDegeri2 { get; set; }
        public string VaryantStok { get; set; }
        public string VaryantBarkod { get; set; }
        public string VaryantFiyat { get; set; }
        public string VaryantResim1 { get; set; }
        public string VaryantResim2 { get; set; }
        public string VaryantResim3 { get; set; }
        public string VaryantResim4 { get; set; }
        public string VaryantResim5 { get; set; }
        public string VaryantResim6 { get; set; }
        public string VaryantResim7 { get; set; }
        public string VaryantResim8 { get; set; }
        public string VaryantResim9 { get; set; }
        public string VaryantResim10 { get; set; }
        public string ResimOnEki { get; set; }
        public string VaryantDugum { get; set; }
        public string UrunDugum { get; set; }
        public string MarkaVarsayilan { get; set; }
        public string VaryantSecenekleri { get; set; }
        public string OndalikAyracFiyat { get; set; }
        public string OndalikAyracStok { get; set; }
        public string KategoriVarsayilan { get; set; }
        public string StokDuzeltilecek { get; set; }
        public string StokDuzeltildi { get; set; }
        public string StokMinimum { get; set; }
        public string StokVarsayilan { get; set; }
        public string UrunResimDugum { get; set; }
        public string VaryantResimDugum { get; set; }
        public string StokSabit { get; set; }
        public string VaryantFiyatKontrol { get; set; }
        public string DovizAlani { get; set; }
        public string DovizEslesmesi { get; set; }
    }
	/// <summary>
	/// Holds at most two title and value pairs for one option of a variant.
	/// </summary>
	public class SecenekDto
{
    public string Baslik1 { get; set; }
    public string Deger1 { get; set; }
    public string Baslik2 { get; set; }
    public string Deger2 { get; set; }
}

/// <summary>
/// Stock and price stay strings here, and Secenekler starts as an empty list, so code can add
/// options without a null check.
/// </summary>
public class VaryantDto
{
    public string VaryantBarkod { get; set; }
    public string VaryantStok { get; set; }
    public string VaryantFiyat { get; set; }

    public string VaryantResim1 { get; set; }
    public string VaryantResim2 { get; set; }
    public string VaryantResim3 { get; set; }
    public string VaryantResim4 { get; set; }
    public string VaryantResim5 { get; set; }
    public string VaryantResim6 { get; set; }
    public string VaryantResim7 { get; set; }
    public string VaryantResim8 { get; set; }
    public string VaryantResim9 { get; set; }
    public string VaryantResim10 { get; set; }

    public List<SecenekDto> Secenekler { get; set; } = new List<SecenekDto>();
}


    /// <summary>
    /// All four settings are strings, including VaryantBarkodDegistir, so a caller decides how to
    /// read each one.
    /// </summary>
    public class KodDegistirAyar
    {
        public string OnKod { get; set; }
        public string ArkaKod { get; set; }
        public string RastgeleBarkodTipi { get; set; }
        public string VaryantBarkodDegistir { get; set; }
    }
    }
}
