/*
 * Runs the ÇiçekSepeti, İdefix and PttAVM product-sending code end to end against a prepared data
 * folder, then reads back what each marketplace endpoint recorded through PazaryeriYardim.StandIn.
 * Each test seeds a product, its supplier and a category mapping with SQL, sends it, and checks
 * stock and price. It then changes the local stock or price and runs the form's compare-and-update
 * method to see which fields follow. The private Ana_form methods are reached by name through
 * PazaryeriYardim.Cagir. In every case the expected price is 1.1 times the stored one: 100 gives
 * 110, 50 gives 55, 80 gives 88.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu;
using Xunit;

[Collection("Pazaryeri")]
public class CiceksepetiIdefixPttTests
{
    /// <summary>
    /// Builds the category-mapping row a send needs for the given platform, store and supplier,
    /// always with the local category 'Ev &gt; Mutfak'; the values are pasted into the SQL, so they
    /// must not contain quotes.
    /// </summary>
    static string Kategori(string platform, string magaza, string ted, string id) =>
        $"INSERT INTO kategori_eslestirme(platform,magaza,tedarikci,sizin_kategoriniz,pazaryeri_kategori_id) VALUES('{platform}','{magaza}','{ted}','Ev > Mutfak','{id}')";

    /// <summary>
    /// KarsilastirmaTuru is a private enum nested in Ana_form, so it is found by reflection; the
    /// names used here are "Stok", "Fiyat" and "Hepsi".
    /// </summary>
    static object Tur(string ad) => Enum.Parse(typeof(Ana_form).GetNestedType("KarsilastirmaTuru", BindingFlags.NonPublic), ad);

    [Fact]
    public void Ciceksepeti_urun_gonderilir_stok_ve_fiyat_karsilastirmayla_guncellenir()
    {
        // The store is written as "[name, id]", and records on the ÇiçekSepeti side are keyed by
        // API key and product code.
        const string Magaza = "[Deneme ÇiçekSepeti, cs-3309]", Ted = "P4CS", Key = "csKey2Mn8";
        string kod = PazaryeriYardim.Kod("CS-");
        PazaryeriYardim.Klasor(PazaryeriYardim.Urun("ÇiçekSepeti", Magaza, Ted, kod, 5, 100m).Concat(new[] { Kategori("ÇiçekSepeti", Magaza, Ted, "12345"),
            // ÇiçekSepeti görselleri merkezdeki çeviriciden geçer: çeviricinin indirebildiği bir adres
            $"UPDATE urun_tablosu SET resim_1='https://api.n11.com/__standin/gorsel' WHERE urun_kodu='{kod}'" }).ToArray());
        // Sign-in reports success by returning null, so the assertion fails with its error
        // message.
        Assert.Null(PazaryeriYardim.Bitir(Uye_giris.GirisYapAsync("uye@example.com", "Deneme123!")));
        using (var form = new Ana_form())
        {
            PazaryeriYardim.Cagir(form, "SendCiceksepetiProductsForTedarikciAsync", "Deneme ÇiçekSepeti", "cs-3309", Ted, Key, null, null, null);
            var u = PazaryeriYardim.StandIn("ciceksepeti.urunler")[Key + "/" + kod];
            Assert.Equal(110m, (decimal)u["salesPrice"]);
            Assert.Equal(5, (int)u["stockQuantity"]);

            // Both stock and price change locally, but a stock-only comparison must carry only the
            // new stock (1) and leave the sent price at 110.
            PazaryeriYardim.Sql("opencartdb.sqlite", $"UPDATE urun_tablosu SET stok='1', fiyat='50' WHERE urun_kodu='{kod}'");
            PazaryeriYardim.Cagir(form, "CsMagazayiKarsilastirmaliGuncelleAsync", "Deneme ÇiçekSepeti", "cs-3309", Key, new List<string> { Ted }, Tur("Stok"));
            u = PazaryeriYardim.StandIn("ciceksepeti.urunler")[Key + "/" + kod];
            Assert.Equal(1, (int)u["stockQuantity"]);
            Assert.Equal(110m, (decimal)u["salesPrice"]);
            // The price-only comparison then applies the markup to the new price: 50 becomes 55.
            PazaryeriYardim.Cagir(form, "CsMagazayiKarsilastirmaliGuncelleAsync", "Deneme ÇiçekSepeti", "cs-3309", Key, new List<string> { Ted }, Tur("Fiyat"));
            Assert.Equal(55m, (decimal)PazaryeriYardim.StandIn("ciceksepeti.urunler")[Key + "/" + kod]["salesPrice"]);
        }
    }

    [Fact]
    public void Idefix_urun_gonderilir_eslesme_onaylanir_stok_fiyat_karsilastirmayla_guncellenir()
    {
        const string Magaza = "[Deneme İdefix, 4412]", Ted = "P4IDX", Key = "idxKey6Bv3", Secret = "idxSecret1Zs5";
        string kod = PazaryeriYardim.Kod("IDX-");
        // Besides the category, İdefix also needs a brand mapping for the product's brand 'Ornek'.
        PazaryeriYardim.Klasor(PazaryeriYardim.Urun("İdefix", Magaza, Ted, kod, 5, 100m).Concat(new[] { Kategori("İdefix", Magaza, Ted, "2001"),
            $"INSERT INTO marka_eslestirme(platform,magaza,tedarikci,sizin_markaniz,pazaryeri_marka_id) VALUES('İdefix','{Magaza}','{Ted}','Ornek','77')" }).ToArray());
        using (var form = new Ana_form())
        {
            PazaryeriYardim.Cagir(form, "SendIdefixProductsForTedarikciAsync", "Deneme İdefix", "4412", Ted, Key, Secret, null, null, null);
            // A send leaves the product in the İdefix pool waiting for vendor approval and also
            // lists its price in the inventory at once.
            Assert.Equal("waiting_vendor_approve", (string)PazaryeriYardim.StandIn("idefix.havuz")["4412/" + kod]["state"]);
            Assert.Equal(110m, (decimal)PazaryeriYardim.StandIn("idefix.envanter")["4412/" + kod]["price"]);   // hızlı listeleme

            // Eşleşme onayı penceresi: mağaza (abonelik kontrolünün yerine) testten verilir.
            using (var onay = new Idefix_eslesme_onay())
            {
                onay.Show();
                var magazalar = PazaryeriYardim.Alan<ComboBox>(onay, "cmbMagaza");
                // MagazaSatiri is a private nested type with a non-public constructor, hence the
                // true argument. Its public fields are filled by name, and it replaces the combo
                // box's store list so the window uses these keys.
                var satir = Activator.CreateInstance(typeof(Idefix_eslesme_onay).GetNestedType("MagazaSatiri", BindingFlags.NonPublic), true);
                foreach (var (f, v) in new[] { ("Ad", "Deneme İdefix"), ("Id", "4412"), ("ApiKey", Key), ("ApiSecret", Secret) })
                    satir.GetType().GetField(f).SetValue(satir, v);
                magazalar.Items.Clear();
                magazalar.Items.Add(satir);
                magazalar.SelectedIndex = 0;
                PazaryeriYardim.Alan<Button>(onay, "btnGetir").PerformClick();
                var liste = PazaryeriYardim.Alan<ListBox>(onay, "lstUrunler");
                // Fetching runs asynchronously; the list is usable only once it is enabled again
                // and shows the product's code.
                PazaryeriYardim.Bekle(() => liste.Enabled && liste.Items.Cast<object>().Any(x => x.ToString().Contains(kod)));
                liste.SelectedItem = liste.Items.Cast<object>().First(x => x.ToString().Contains(kod));
                // Applying an approve decision to the selected product removes it from the pool,
                // which is why the pool lookup is null afterwards.
                PazaryeriYardim.Cagir(onay, "KararUygulaAsync", true);
                Assert.Null(PazaryeriYardim.StandIn("idefix.havuz")["4412/" + kod]);
            }

            PazaryeriYardim.Sql("opencartdb.sqlite", $"UPDATE urun_tablosu SET stok='2', fiyat='80' WHERE urun_kodu='{kod}'");
            // "Hepsi" updates both fields: stock 2 and price 80 × 1.1 = 88.
            PazaryeriYardim.Cagir(form, "IdxMagazayiKarsilastirmaliGuncelleAsync", "Deneme İdefix", "4412", Key, Secret, new List<string> { Ted }, Tur("Hepsi"));
            var e = PazaryeriYardim.StandIn("idefix.envanter")["4412/" + kod];
            Assert.Equal(2, (int)e["inventoryQuantity"]);
            Assert.Equal(88m, (decimal)e["price"]);
        }
    }

    [Fact]
    public void Pttavm_urunu_soap_istemcisiyle_gonderilir()
    {
        // For PttAVM the store string is "[user name, display name]", and records are keyed by
        // user name and product code.
        const string Magaza = "[pttdeneme, Deneme PttAVM]", Ted = "P4PTT";
        string kod = PazaryeriYardim.Kod("PTT-");
        PazaryeriYardim.Klasor(PazaryeriYardim.Urun("Ptt Avm", Magaza, Ted, kod, 6, 100m).Concat(new[] { Kategori("Ptt Avm", Magaza, Ted, "3001") }).ToArray());

        PazaryeriYardim.Bitir(new PttavmUrunGonder(Magaza, "pttdeneme", "pttSifre4Gh").GonderAsync(Ted));

        var u = PazaryeriYardim.StandIn("pttavm.urunler")["pttdeneme/" + kod];
        Assert.Equal("6", (string)u["miktar"]);
        // The SOAP side keeps quantity and price as strings, so the price is parsed with the
        // invariant culture before it is compared.
        Assert.Equal(110m, decimal.Parse((string)u["fiyat"], System.Globalization.CultureInfo.InvariantCulture));
    }
}
