/*
 * Covers AI product work. The AI products window lists the seeded source product, and the generate
 * window fills a name and a 13-character barcode. Saving stores a row under the source name with "
 * - Yapay Zeka" and removes the product from the list. It checks that the brand stays out of the
 * generated name, both in the window and in a direct single-field edit. It then runs an instructed
 * image job to completion, previews it, approves it and downloads the approved image.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using Xunit;

[Collection("Calisma klasoru")]
public class YapayZekaTests
{
    [Fact]
    public void YapayZekaUrunuUretilirMetinMarkasizDuzenlenirResimUretilipOnaylanir()
    {
        OrtakDuzen.Hazirla();
        // The brand "Kupaci" is also the first word of the product name, so a generated name that
        // keeps it fails the checks.
        OrtakDuzen.Sql(@"INSERT INTO urun_kaynaklari (kaynak_adi, kaynak_linki, aktif_pasif) VALUES ('ABC Tedarik', 'https://abc.example/x.xml', 'Aktif');
INSERT INTO urun_tablosu (kaynak_adi, urun_kodu, urun_adi, marka, kategori_yolu, fiyat, stok, kdv_orani, barkod, aciklama) VALUES
 ('ABC Tedarik', 'K-100', 'Kupaci Seramik Kupa 350 ml', 'Kupaci', 'Ev > Mutfak', '120.00', '15', '20', '8690000000011', 'Seramik kupa');");

        // Yapay zekâ ürünleri penceresi kaynak ürünü listeler; üretim penceresi ad, açıklama ve barkodu üretip kaydeder.
        var liste = new Yapay_zeka_urunleri();
        liste.Show();
        var tablo = OrtakDuzen.Alan<DataGridView>(liste, "grid");
        Assert.True(OrtakDuzen.Bekle(() => tablo.Rows.Count == 1));
        var kaynak = ManuelUrunServisi.Getir("ABC Tedarik", "K-100");
        // The source product is read from the database first and handed to the generate window,
        // whose owner is the list.
        var uret = new Yapay_zeka_urun_uret("ABC Tedarik", "", kaynak) { Owner = liste };
        uret.Show();
        var yeniAd = OrtakDuzen.Alan<TextBox>(uret, "txtYeniAd");
        // Waits until both the name and a 13-character barcode are filled, the same length as the
        // seeded barcode.
        Assert.True(OrtakDuzen.Bekle(() => yeniAd.Text.Length > 0 && OrtakDuzen.Alan<TextBox>(uret, "txtYeniBarkod").Text.Length == 13));
        Assert.DoesNotContain("Kupaci", yeniAd.Text);
        OrtakDuzen.Alan<Button>(uret, "btnKaydet").PerformClick();
        // The result is saved under the source name with " - Yapay Zeka" appended.
        Assert.True(OrtakDuzen.Bekle(() => OrtakDuzen.Deger("SELECT urun_adi FROM urun_tablosu WHERE kaynak_adi = 'ABC Tedarik - Yapay Zeka'") != null));
        Assert.True(OrtakDuzen.Bekle(() => tablo.Rows.Count == 0), "üretilen ürün 'Üretilmeyenler' listesinden düşmeli");
        uret.Close();
        liste.Close();

        // Tek alan düzenleme: markayı çıkar seçiliyken ürünün kendi markası adda kalmaz.
        var duzenleme = YapayZekaUrunUretici.KaynakOlustur(kaynak);
        string ad = YapayZekaUrunUretici.DuzenlemeMetniUretAsync(duzenleme, YapayZekaUrunUretici.DuzenlenecekAlan.Ad, true, "", null, CancellationToken.None).Result;
        Assert.Contains("Seramik Kupa", ad);
        Assert.DoesNotContain("Kupaci", ad);

        // Resim: talimatlı iş başlar, biter, önizlenir, onaylanan resmin adresi ızgaranın yükleyicisiyle açılır.
        var ct = CancellationToken.None;
        string id = YapayZekaResimServisi.TalimatliUretAsync(new[] { "https://abc.example/k100.jpg" }.ToList(), "Apply: wooden table", true, "", null, null, ct).Result;
        // The job status is read right after the instructed call returns, so the test expects it
        // to be "bitti" already.
        Assert.Equal("bitti", YapayZekaResimServisi.DurumAsync(id, ct).Result.Durum);
        Assert.NotNull(YapayZekaResimServisi.OnizlemeAsync(id, ct).Result);
        string url = YapayZekaResimServisi.OnaylaAsync(id, ct).Result;
        // The downloaded image is disposed after its width is checked.
        using (var resim = ResimYukleyici.IndirAsync(url, ct).Result)
            Assert.True(resim.Width > 0);
    }
}
