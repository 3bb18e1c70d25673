/*
 * Tests the XML feed and XML setup services against the back end. The first test clears the
 * account's feeds and creates one. It selects a single product by its source|code key, publishes
 * it and reads the feed link to see only that product. It also checks that a locked settings file
 * makes saving throw without changing the file. The second test files a setup request as the
 * member and answers it as an admin with a field mapping and a new link. It switches back and
 * checks that applying the answers updates the local mapping, the source link and the request
 * status.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using Xunit;

[Collection("Calisma klasoru")]
public class XmlTests
{
    [Fact]
    public void XmlYayiniElleSecilenUrunuSecimListesineVeYayinLinkineKoyar()
    {
        OrtakDuzen.Hazirla();
        OrtakDuzen.Sql(@"INSERT INTO urun_kaynaklari (kaynak_adi, kaynak_linki, aktif_pasif) VALUES ('ABC Tedarik', 'https://abc.example/x.xml', 'Aktif');
INSERT INTO urun_tablosu (kaynak_adi, urun_kodu, urun_adi, fiyat, stok, kdv_orani, piyasa_fiyati) VALUES
 ('ABC Tedarik', 'K-100', 'Seramik Kupa', '120.00', '15', '20', '150.00'),
 ('ABC Tedarik', 'L-300', 'Masa Lambası', '450.00', '7', '20', '500.00');");
        var ct = CancellationToken.None;
        // Removes every feed the account already has, so the new feed and its product count are
        // the only ones.
        foreach (var eski in XmlYayinServisi.DurumAsync(ct).Result.Yayinlar) XmlYayinServisi.XmlSilAsync(eski.Id, ct).Wait();

        var durum = XmlYayinServisi.XmlOlusturAsync("Ahmet Bayi", ct).Result;
        var yayin = durum.Bul(durum.YeniId);
        Assert.NotNull(yayin);
        // Keys are source name and product code joined by "|"; the single key selects one row.
        Assert.Equal(1, XmlYayinServisi.SecimYaz(yayin.Id, new[] { "ABC Tedarik|K-100" }, true));
        var secim = XmlYayinServisi.SecimListesi(yayin.Id).Single();
        Assert.Equal("Seramik Kupa", secim.UrunAdi);

        var ayar = XmlYayinServisi.AyarOku(yayin.Id);
        // Publishes with the stored settings and the feed's own limit; the returned state is read
        // again for the product count.
        durum = XmlYayinServisi.YayinlaAsync(yayin.Id, ayar, yayin.Limit, null, ct).Result;
        Assert.Equal(1, durum.Bul(yayin.Id).UrunSayisi);
        string xml = new HttpClient().GetStringAsync(yayin.Link).Result;
        Assert.Contains("<kod>K-100</kod>", xml);
        Assert.DoesNotContain("L-300", xml);

        // Ayar dosyası başka bir yerde kilitliyken kaydetme hata verir ve dosyadaki yayın boşla ezilmez.
        string ayarDosyasi = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xml_yayinlari.json");
        string onceki = File.ReadAllText(ayarDosyasi);
        // FileShare.None keeps any other open from succeeding until the using block ends, which
        // makes AyarYaz throw.
        using (new FileStream(ayarDosyasi, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Throws<IOException>(() => XmlYayinServisi.AyarYaz(yayin.Id, ayar));
        Assert.Equal(onceki, File.ReadAllText(ayarDosyasi));
        XmlYayinServisi.XmlSilAsync(yayin.Id, ct).Wait();
    }

    [Fact]
    public void XmlKurulumTalebiYoneticidenGelenKurulumlaYereldeUygulanir()
    {
        OrtakDuzen.Hazirla();
        // A GUID in the link keeps the Single calls below limited to the request this run creates.
        string link = "https://tedarikci.example/" + Guid.NewGuid().ToString("N") + ".xml";
        OrtakDuzen.Sql("INSERT INTO urun_kaynaklari (kaynak_adi, kaynak_linki, aktif_pasif) VALUES ('Tedarikçi X', '" + link + "', 'Aktif');");
        // The test expects null from creating the request.
        Assert.Null(XmlKurulumServisi.TalepOlusturAsync("Tedarikçi X", link, "fiyat", "evet", "", "").Result);

        // The member token is saved so the finally block can switch back from the admin account
        // even if a step fails.
        string uye = GlobalSettings.Token;
        GlobalSettings.Token = OrtakDuzen.Giris("yonetici@example.com", "Yonetici123!");
        try
        {
            Assert.True(XmlKurulumServisi.YoneticiMiAsync().Result);
            var talep = XmlKurulumServisi.TalepleriListeleAsync("acik").Result.Single(t => t.KaynakLinki == link);
            // Sends a mapping from product node, code and price to XML tags, plus a changed link
            // with "?v=2".
            XmlKurulumServisi.KurulumGonderAsync(talep.Id,
                new JObject { ["alanlar"] = new JObject { ["urun_dugum"] = "urun", ["urun_kodu"] = "kod", ["fiyat"] = "fiyat" } },
                link + "?v=2", "Fiyat alanı düzeltildi.").Wait();
        }
        finally { GlobalSettings.Token = uye; }

        var sonuc = XmlKurulumServisi.KurulumlariAlVeUygulaAsync().Result.Single();
        Assert.Equal("Tedarikçi X", sonuc.KaynakAdi);
        // The link changed, since the admin sent "?v=2" in place of the original.
        Assert.True(sonuc.LinkDegisti);
        Assert.Equal("urun", OrtakDuzen.Deger("SELECT urun_dugum FROM xml_alan_eslestirme WHERE kaynak_adi = 'Tedarikçi X'"));
        Assert.Equal(link + "?v=2", OrtakDuzen.Deger("SELECT kaynak_linki FROM urun_kaynaklari WHERE kaynak_adi = 'Tedarikçi X'"));
        Assert.Equal("yuklendi", XmlKurulumServisi.TaleplerimAsync().Result.Single(t => t.KaynakLinki == link).Durum);
    }
}
