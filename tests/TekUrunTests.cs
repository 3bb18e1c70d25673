using System;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Opencart_Pazaryeri_Entegrasyonu;
using Xunit;

[Collection("Calisma klasoru")]
public class TekUrunTests
{
    [Fact]
    public async Task TekUrunStokFiyatCalismasiPazaryerineGideniToplarVeSonucuBildirir()
    {
        VeriKlasoruYardim.VeriKlasoru();
        string kod = "P2U" + DateTime.Now.Ticks, magaza = "[pttdeneme, Deneme PttAVM]";   // PttAVM stores go as [user, store]
        using (var c = new SQLiteConnection("Data Source=opencartdb.sqlite"))
        {
            c.Open();
            var k = new SQLiteCommand("INSERT INTO urun_tablosu (kaynak_adi, urun_kodu, urun_adi, stok, fiyat, desi) VALUES ('Tedarikçi A', @k, 'Deneme Kupa', '5', '100', '1');" +
                "INSERT INTO magaza_tedarikci_secimi (platform, magaza, tedarikci) VALUES ('Ptt Avm', @m, 'Tedarikçi A');" +
                "INSERT INTO karoranlari (platform, magaza, tedarikci, tip, artis_orani, ek_tutar) VALUES ('Ptt Avm', @m, 'Tedarikçi A', 'Sabit', '10', '0');", c);
            k.Parameters.AddWithValue("@k", kod);
            k.Parameters.AddWithValue("@m", magaza);
            k.ExecuteNonQuery();
        }
        // the product is already listed on PttAVM (stock/price runs only update listings)
        var istemci = new Opencart_Pazaryeri_Entegrasyonu.PttavmService.ServiceClient();
        istemci.ClientCredentials.UserName.UserName = "pttdeneme";
        istemci.ClientCredentials.UserName.Password = "pttSifre4Gh";
        istemci.UpdateProductsV3(new[] { new Opencart_Pazaryeri_Entegrasyonu.PttavmService.ProductV3Request { Barcode = kod, Name = "Deneme Kupa", Quantity = 1, PriceWithVat = 50 } });

        var ptt = TekUrunStokFiyatIsleyici.Olustur("Ptt Avm");
        ptt.MagazaAdi = "Deneme PttAVM"; ptt.MagazaId = "pttdeneme"; ptt.K1 = "pttSifre4Gh"; ptt.Tedarikci = "Tedarikçi A"; ptt.UrunKodu = kod;

        var sonuc = await TekUrunStokFiyatIsleyici.CalistirAsync(ptt, true, true, null, null, CancellationToken.None);

        Assert.Null(sonuc.Hata);
        var satir = Assert.Single(sonuc.Satirlar);
        Assert.Equal(5, satir.BizStok);
        Assert.Equal(110m, satir.BizFiyat);   // supplier price with the store's fixed margin
        Assert.Equal("GÜNCELLENDİ", satir.Sonuc);   // PttAVM's queue processed it and the new value was read back
        Assert.Equal(110m, satir.PyFiyat);

        // a supplier the store does not work with stops the run before anything is sent
        ptt.Tedarikci = "Tedarikçi B";
        Assert.Contains("çalışılacak tedarikçileri arasında yok", (await TekUrunStokFiyatIsleyici.CalistirAsync(ptt, true, true, null, null, CancellationToken.None)).Hata);
    }
}
