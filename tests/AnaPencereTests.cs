using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu;
using Xunit;
using static GirisTests;

[Collection("Pencereler")]
public class AnaPencereTests
{
    [Fact]
    public void Ana_pencereden_log_penceresi_bekleme_penceresi_ve_kullanim_kilavuzu_acilir()
    {
        // The program's own folder is the working folder (its schema, image/loading.gif); the sign-in
        // is awaited off the UI thread: there .Result would block the await that resumes on it.
        UrunBazliEslestirmeTests.Hazirla(UrunBazliEslestirmeTests.Klasor);
        UiIsParcacigi.Calistir(() =>
        {
            var ana = new Ana_form();
            ana.Show();
            T Alan<T>(string ad) => (T)typeof(Ana_form).GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ana);
            var onay = SoruSiparisTests.Onayla();
            try
            {
                Alan<ToolStripMenuItem>("toolStripMenuItem6").PerformClick();
                Bekle(() => Application.OpenForms.OfType<Log_kayitlari>().Any());

                var kilavuz = Alan<ContextMenuStrip>("contextMenuStrip4").Items.OfType<ToolStripMenuItem>().Last();
                Assert.Equal("Kılavuz", kilavuz.Text);
                kilavuz.PerformClick();
                Bekle(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "Kullanim_kilavuzu"));
                // No WebView2 here: the guide says so (its message boxes are answered), offers the browser and closes.
                Bekle(() => !Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "Kullanim_kilavuzu"));

                // Ürün bazlı eşleştirme penceresi hazırlanırken bekleme penceresi görünür ve kapanır.
                Alan<ToolStripMenuItem>("ürünBazlıEşleştirmeToolStripMenuItem").PerformClick();
                Bekle(() => Application.OpenForms.OfType<LoadingForm>().Any());
                Bekle(() => !Application.OpenForms.OfType<LoadingForm>().Any());
            }
            finally
            {
                onay.Dispose();
                foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            }
        });
    }
}
