/*
 * Creates a manual supplier, saves a product through the manual product card, and checks how its
 * price and category are stored. It then writes the program's sample Excel file and loads it back,
 * expecting the T-shirt's three sizes with their stock, in order.
 */
using System.Linq;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using Xunit;

[Collection("Calisma klasoru")]
public class ManuelUrunTests
{
    [Fact]
    public void ElleEklenenUrunKartKaydedinceManuelTedarikcininListesindeGorunur()
    {
        OrtakDuzen.Hazirla();
        const string ted = "Mağaza Ürünlerim";
        // Creating the supplier returns null on success.
        Assert.Null(ManuelUrunServisi.TedarikciOlustur(ted));
        Assert.Contains(ted, ManuelUrunServisi.ManuelTedarikciler());

        var kart = new Manuel_urun_karti(ted, null);
        kart.Show();
        OrtakDuzen.Alan<TextBox>(kart, "txtKod").Text = "MAN-001";
        OrtakDuzen.Alan<TextBox>(kart, "txtAd").Text = "El Yapımı Ahşap Kalemlik";
        OrtakDuzen.Alan<TextBox>(kart, "txtKategori").Text = "Ofis > Masa Üstü";
        OrtakDuzen.Alan<TextBox>(kart, "txtFiyat").Text = "199,90";
        OrtakDuzen.Alan<TextBox>(kart, "txtStok").Text = "12";
        OrtakDuzen.Alan<Button>(kart, "btnKaydet").PerformClick();
        // Bekle returns whether the card closed with OK; otherwise the collected messages explain
        // why.
        Assert.True(OrtakDuzen.Bekle(() => kart.DialogResult == DialogResult.OK), string.Join(" | ", OrtakDuzen.Mesajlar));

        var liste = ManuelUrunServisi.UrunleriListele(ted, "Kalemlik");
        Assert.Equal(1, liste.Rows.Count);
        // The comma decimal "199,90" is stored with a dot, and the spaces around ">" in the
        // category path are removed.
        Assert.Equal("199.90", OrtakDuzen.Deger("SELECT fiyat FROM urun_tablosu WHERE urun_kodu = 'MAN-001'"));
        Assert.Equal("Ofis>Masa Üstü", OrtakDuzen.Deger("SELECT kategori_yolu FROM urun_tablosu WHERE urun_kodu = 'MAN-001'"));
        kart.Close();

        // Programın kendi örnek Excel'i geri yüklenince tişörtün üç bedeni de stoklarıyla gelir.
        ManuelUrunServisi.OrnekExcelOlustur("ornek.xlsx");
        ManuelUrunServisi.ExceldenYukle(ted, "ornek.xlsx");
        Assert.Equal(new[] { "S:10", "M:15", "L:8" },
            ManuelUrunServisi.Getir(ted, "TSH-200").Varyantlar.Select(v => v.Deger1 + ":" + v.Stok));
    }
}
