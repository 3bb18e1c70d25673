/*
 * Saves web bot site settings through the setup form and checks where they end up. Saving is
 * refused until the responsibility box is checked. Once saved, the scan interval is stored, the
 * supplier is active in urun_kaynaklari and the site shows up in the sites grid.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using Xunit;

[Collection("Calisma klasoru")]
public class WebBotTests
{
    [Fact]
    public void WebBotSiteAyarlariKaydedilirVeSiteListesindeGorunur()
    {
        OrtakDuzen.Hazirla();
        // Kurulum penceresi gösterilmez: gösterilince tarayıcıyı (WebView2) başlatır; ayarların kaydı tarayıcısız yürür.
        var kurulum = new WebBot_kurulum(null);
        OrtakDuzen.Alan<TextBox>(kurulum, "txtTedarikci").Text = "Örnek Site";
        OrtakDuzen.Alan<NumericUpDown>(kurulum, "nudAralik").Value = 12;
        // The private async method is called by reflection and its Task is polled with Bekle,
        // since its continuations need the pumped UI thread.
        var gorev = (Task<bool>)OrtakDuzen.Cagir(kurulum, "AyarlariKaydetAsync");
        Assert.True(OrtakDuzen.Bekle(() => gorev.IsCompleted));
        Assert.False(gorev.Result, "sorumluluk onayı olmadan kaydedilmemeli");

        OrtakDuzen.Alan<CheckBox>(kurulum, "chkSorumluluk").Checked = true;
        gorev = (Task<bool>)OrtakDuzen.Cagir(kurulum, "AyarlariKaydetAsync");
        Assert.True(OrtakDuzen.Bekle(() => gorev.IsCompleted));
        // On failure the collected dialog texts explain why the save was refused.
        Assert.True(gorev.Result, string.Join(" | ", OrtakDuzen.Mesajlar));
        Assert.Equal(12, WebBotVeri.AyarGetir("Örnek Site").TaramaAraligiSaat);
        Assert.Equal("Aktif", OrtakDuzen.Deger("SELECT aktif_pasif FROM urun_kaynaklari WHERE kaynak_adi = 'Örnek Site'"));
        kurulum.Dispose();

        var siteler = new WebBot_siteler();
        siteler.Show();
        var tablo = OrtakDuzen.Alan<DataGridView>(siteler, "gridSiteler");
        // Every cell of every row is scanned, so the test does not depend on which column holds
        // the site name.
        Assert.True(OrtakDuzen.Bekle(() => tablo.Rows.Cast<DataGridViewRow>().Any(r => r.Cells.Cast<DataGridViewCell>().Any(c => "Örnek Site".Equals(c.Value)))));
        siteler.Close();
    }
}
