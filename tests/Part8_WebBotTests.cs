using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using Xunit;

[Collection("Calisma klasoru")]
public class Part8_WebBotTests
{
    [Fact]
    public void WebBotSiteAyarlariKaydedilirVeSiteListesindeGorunur()
    {
        P8.Hazirla();
        // Kurulum penceresi gösterilmez: gösterilince tarayıcıyı (WebView2) başlatır; ayarların kaydı tarayıcısız yürür.
        var kurulum = new WebBot_kurulum(null);
        P8.Alan<TextBox>(kurulum, "txtTedarikci").Text = "Örnek Site";
        P8.Alan<NumericUpDown>(kurulum, "nudAralik").Value = 12;
        var gorev = (Task<bool>)P8.Cagir(kurulum, "AyarlariKaydetAsync");
        Assert.True(P8.Bekle(() => gorev.IsCompleted));
        Assert.False(gorev.Result, "sorumluluk onayı olmadan kaydedilmemeli");

        P8.Alan<CheckBox>(kurulum, "chkSorumluluk").Checked = true;
        gorev = (Task<bool>)P8.Cagir(kurulum, "AyarlariKaydetAsync");
        Assert.True(P8.Bekle(() => gorev.IsCompleted));
        Assert.True(gorev.Result, string.Join(" | ", P8.Mesajlar));
        Assert.Equal(12, WebBotVeri.AyarGetir("Örnek Site").TaramaAraligiSaat);
        Assert.Equal("Aktif", P8.Deger("SELECT aktif_pasif FROM urun_kaynaklari WHERE kaynak_adi = 'Örnek Site'"));
        kurulum.Dispose();

        var siteler = new WebBot_siteler();
        siteler.Show();
        var tablo = P8.Alan<DataGridView>(siteler, "gridSiteler");
        Assert.True(P8.Bekle(() => tablo.Rows.Cast<DataGridViewRow>().Any(r => r.Cells.Cast<DataGridViewCell>().Any(c => "Örnek Site".Equals(c.Value)))));
        siteler.Close();
    }
}
