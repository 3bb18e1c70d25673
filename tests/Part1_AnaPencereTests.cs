using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu;
using Xunit;
using static Part1_GirisTests;

[Collection("Part1_Pencereler")]
public class Part1_AnaPencereTests
{
    [Fact]
    public void Ana_pencereden_log_penceresi_bekleme_penceresi_ve_kullanim_kilavuzu_acilir()
    {
        VeritabaniSemasi.Olustur();
        // Giriş arayüz iş parçacığının dışında beklenir: orada .Result, devamını o iş parçacığına
        // gönderen await'i kilitler.
        Assert.Null(Uye_giris.GirisYapAsync("uye@example.com", "Deneme123!").Result);
        Part1_Ui.Calistir(() =>
        {
            var ana = new Ana_form();
            ana.Show();
            T Alan<T>(string ad) => (T)typeof(Ana_form).GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ana);
            try
            {
                Alan<ToolStripMenuItem>("toolStripMenuItem6").PerformClick();
                Bekle(() => Application.OpenForms.OfType<Log_kayitlari>().Any());

                var kilavuz = Alan<ContextMenuStrip>("contextMenuStrip4").Items.OfType<ToolStripMenuItem>().Last();
                Assert.Equal("Kılavuz", kilavuz.Text);
                kilavuz.PerformClick();
                Bekle(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "Kullanim_kilavuzu"));

                // Ürün bazlı eşleştirme penceresi hazırlanırken bekleme penceresi görünür. Kapanması beklenir:
                // burada WebView2 yok, kılavuzun hata kutusu açılırken Mono tüm pencereleri kapatır
                // (test sürecinde Program.Main'in ThreadException işleyicisi yok) ve arayüz döngüsü biter.
                Alan<ToolStripMenuItem>("ürünBazlıEşleştirmeToolStripMenuItem").PerformClick();
                Bekle(() => Application.OpenForms.OfType<LoadingForm>().Any());
                Bekle(() => !Application.OpenForms.OfType<LoadingForm>().Any());
            }
            finally
            {
                foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            }
        });
    }
}
