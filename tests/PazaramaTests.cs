/*
 * Runs the Pazarama jobs of the main program through the PazaryeriYardim helpers from the N11
 * tests: a new data folder, then reflection calls into private job methods, then reads of the
 * collections StandIn returns. Klasor adds the category and brand mappings that sending needs for
 * the shared product rows. The tests cover the first send, the comparison update with its separate
 * stock and price runs, the scheduled queue and the orders window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu;
using Xunit;

[Collection("Pazaryeri")]
public class PazaramaTests
{
    /// <summary>
    /// As with N11, the tables key the store as "[name, id]", while the job methods take "Deneme
    /// Pazarama" and "pz-7781" separately.
    /// </summary>
    const string Magaza = "[Deneme Pazarama, pz-7781]", Ted = "P4PZ", Key = "pzClient4Hy6", Secret = "pzSecret8Nc1";

    static void Klasor(string kod, int stok, decimal fiyat) => PazaryeriYardim.Klasor(PazaryeriYardim.Urun("Pazarama", Magaza, Ted, kod, stok, fiyat).Concat(new[]
    {
        $"INSERT INTO kategori_eslestirme(platform,magaza,tedarikci,sizin_kategoriniz,pazaryeri_kategori_id) VALUES('Pazarama','{Magaza}','{Ted}','Ev > Mutfak','6f1b1a52-3b2a-4d6e-9a0c-1f2e3d4c5b6a')",
        $"INSERT INTO marka_eslestirme(platform,magaza,tedarikci,sizin_markaniz,pazaryeri_marka_id) VALUES('Pazarama','{Magaza}','{Ted}','Ornek','0b5e7c1d-8a9f-4e2b-b3c4-d5e6f7a8b9c0')"
    }).ToArray());

    [Fact]
    public void Urun_gonderilir_stok_ve_fiyat_karsilastirmayla_ayri_ayri_guncellenir()
    {
        // A second product code derived from the first, for a row whose kdv_orani is NULL.
        string kod = PazaryeriYardim.Kod("PZ-"), kdvsiz = kod + "K";
        Klasor(kod, 5, 100m);
        // This row has no KDV rate, description or market price, so it exercises how sending
        // handles missing values.
        PazaryeriYardim.Sql("opencartdb.sqlite", $"INSERT INTO urun_tablosu(kaynak_adi,urun_kodu,urun_adi,kategori_yolu,fiyat,stok,kdv_orani,marka,resim_1) VALUES('{Ted}','{kdvsiz}','Deneme Cam Bardak','Ev > Mutfak','50','3',NULL,'Ornek','https://img.example/{kdvsiz}.jpg')");
        using (var form = new Ana_form())
        {
            PazaryeriYardim.Cagir(form, "SendPazaramaProductsForTedarikciAsync", "Deneme Pazarama", "pz-7781", Ted, Key, Secret, null, null, null);
            var u = PazaryeriYardim.StandIn("pazarama.urunler")[Key + "/" + kod];
            Assert.Equal(110m, (decimal)u["salePrice"]);
            Assert.Equal(5, (int)u["stockCount"]);
            // With kdv_orani NULL, the sent product is expected to carry vatRate 20.
            Assert.Equal(20, (int)PazaryeriYardim.StandIn("pazarama.urunler")[Key + "/" + kdvsiz]["vatRate"]);   // KDV oranı boş: varsayılan %20

            PazaryeriYardim.Sql("opencartdb.sqlite", $"UPDATE urun_tablosu SET stok='3', fiyat='200' WHERE urun_kodu='{kod}'");
            var tedarikciler = new List<string> { Ted };
            // The final true selects the stock run of the comparison update; the call further down
            // passes false for the price run.
            PazaryeriYardim.Cagir(form, "PzMagazayiKarsilastirmaliGuncelleAsync", "Deneme Pazarama", "pz-7781", Key, Secret, tedarikciler, true);
            u = PazaryeriYardim.StandIn("pazarama.urunler")[Key + "/" + kod];
            Assert.Equal(3, (int)u["stockCount"]);
            // The price stays at the first send's 110 even though the local price is now 200,
            // because the stock run leaves prices untouched.
            Assert.Equal(110m, (decimal)u["salePrice"]);   // stok turu fiyata dokunmaz
            PazaryeriYardim.Cagir(form, "PzMagazayiKarsilastirmaliGuncelleAsync", "Deneme Pazarama", "pz-7781", Key, Secret, tedarikciler, false);
            // The price run then applies the margin to 200 and gives 220.
            Assert.Equal(220m, (decimal)PazaryeriYardim.StandIn("pazarama.urunler")[Key + "/" + kod]["salePrice"]);
        }
    }

    [Fact]
    public void Zamanli_guncelleme_bekleyen_stok_ve_fiyat_kayitlarini_gonderir()
    {
        string kod = PazaryeriYardim.Kod("PZT-");
        Klasor(kod, 5, 100m);
        using (var form = new Ana_form())
            PazaryeriYardim.Cagir(form, "SendPazaramaProductsForTedarikciAsync", "Deneme Pazarama", "pz-7781", Ted, Key, Secret, null, null, null);
        PazaryeriYardim.Sql("opencartdb.sqlite", $"UPDATE urun_tablosu SET stok='4', fiyat='300' WHERE urun_kodu='{kod}'",
            $"INSERT INTO guncelleme_yap(urun_kodu,guncellenecek_alan,guncellenecek_deger,tedarikci) VALUES('{kod}','Stok Güncelleme','4','{Ted}')",
            $"INSERT INTO guncelleme_yap(urun_kodu,guncellenecek_alan,guncellenecek_deger,tedarikci) VALUES('{kod}','Fiyat Güncelleme','300','{Ted}')");

        // A new updater instance works through the guncelleme_yap rows queued just above for this
        // store.
        PazaryeriYardim.Cagir(new PazaramaOtomatikStokVeFiyatGuncelleme(), "ProcessSingleStoreAsync", "Deneme Pazarama", "pz-7781", Key, Secret);

        var u = PazaryeriYardim.StandIn("pazarama.urunler")[Key + "/" + kod];
        Assert.Equal(4, (int)u["stockCount"]);
        // The queued price of 300 with the 10% margin gives 330.
        Assert.Equal(330m, (decimal)u["salePrice"]);
    }

    [Fact]
    public void Siparisler_penceresi_magazanin_siparislerini_paket_paket_listeler()
    {
        using (var pencere = new PazaramaSiparisler())
        {
            string detay = PazaryeriYardim.TekSiparisDetayi(pencere);
            // These are the order number, product name and status text that the server holds for
            // the store in the chosen range.
            Assert.Contains("318001", detay);
            Assert.Contains("Deneme Tabak", detay);
            Assert.Contains("Yeni Sipariş", detay);
        }
    }
}
