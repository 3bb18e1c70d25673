/*
 * Fetches exchange rates and converts products priced in foreign currencies into the local
 * currency. Each product's currency name is matched through a stored currency-name-to-code
 * mapping, ignoring case, so "Dolar" matches the "dolar" entry.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Opencart_Pazaryeri_Entegrasyonu;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using Xunit;

[Collection("Calisma klasoru")]
public class DovizKuruTests
{
    [Fact]
    public async Task MerkezBankasiKurlariOkunurVeDovizliFiyatlarCevrilir()
    {
        VeriKlasoruYardim.VeriKlasoru();
        // zorla forces a fresh fetch; the USD unit rate 41.2753 drives every dollar figure below.
        var kurlar = await DovizKuruServisi.GetirAsync(zorla: true);
        Assert.Equal(41.2753m, kurlar.Kurlar["USD"].BirimKur);
        Assert.True(kurlar.BugunAlindi);

        var dolar = new ProductDto { Fiyat = "10.00", PiyasaFiyati = "12.50", DovizDegeri = "Dolar" };
        dolar.Varyants.Add(new Ana_form.VaryantDto { VaryantFiyat = "11" });
        var yen = new ProductDto { Fiyat = "1000", DovizDegeri = "Yen" };
        var bilinmeyen = new ProductDto { Fiyat = "7", DovizDegeri = "Frank" };
        var sonuc = await DovizKuruServisi.CevirAsync(new List<ProductDto> { dolar, yen, bilinmeyen }, "doviz",
            DovizKuruServisi.EslesmeYaz(new Dictionary<string, string> { { "dolar", "USD" }, { "Yen", "JPY" } }));

        // 10.00 × 41.2753 = 412.753, rounded to two places; likewise 12.50 gives 515.94125 →
        // 515.94, and the variant price 11 gives 454.0283 → 454.03.
        Assert.Equal("412.75", dolar.Fiyat);
        Assert.Equal("515.94", dolar.PiyasaFiyati);
        Assert.Equal("454.03", dolar.Varyants[0].VaryantFiyat);
        Assert.Equal("280.15", yen.Fiyat);   // JPY is quoted per 100 units
        Assert.Equal(new[] { dolar, yen }, sonuc.Urunler);   // an unmapped currency is not passed on
        // Products with a currency that has no mapping are counted by name in the status text.
        Assert.Contains("Tanımsız döviz: Frank (1 ürün)", sonuc.Durum);
    }
}
