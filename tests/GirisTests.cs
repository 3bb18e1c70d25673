/*
 * Drives the sign-in window and the session code. UiIsParcacigi owns a single background STA
 * thread with a message loop, and Calistir runs each window test on it synchronously, rethrowing
 * any failure on the test thread. Bekle pumps that loop while polling a condition, so awaited
 * continuations inside the windows can resume. One test signs in through the window, one sends a
 * token-carrying request, and one runs a separate process to check that a rejected session shuts
 * the program down and leaves a note that the next start shows and deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using Xunit;

/// <summary>
/// Mono's WindowsFormsSynchronizationContext posts every await continuation of a WinForms handler to
/// one static control, i.e. to one thread; the sign-in and main-window tests' windows all live on this one UI thread
/// (a message loop) and that control is made on it.
/// </summary>
internal static class UiIsParcacigi
{
    /// <summary>
    /// Built once, on first use of the class; every Calistir call is marshalled through this
    /// control's thread.
    /// </summary>
    private static readonly Control _kontrol = Baslat();

    private static Control Baslat()
    {
        Control k = null;
        var hazir = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            // As Program.Main: an exception on the UI thread (such as WebView2's native paint, which
            // Mono lacks) is swallowed and the message loop goes on.
            Application.ThreadException += (s, e) => { };
            k = new Control();
            k.CreateControl();
            // The private static field is looked up by name; if it is absent, the null-conditional
            // call leaves it unset.
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, k);
            hazir.Set();
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Waits until the control exists on the UI thread, so the returned reference is never
        // null.
        hazir.Wait();
        return k;
    }

    public static void Calistir(Action is_)
    {
        Exception hata = null;
        // Invoke blocks until the action finishes. The exception is caught inside, so the UI
        // thread's loop keeps running for later tests.
        _kontrol.Invoke(new Action(() => { try { is_(); } catch (Exception e) { hata = e; } }));
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
        if (hata != null) ExceptionDispatchInfo.Capture(hata).Throw();
    }
}

[Collection("Pencereler")]
public class GirisTests
{
    internal const string Duyurular = "https://www.privafen.com/opencart_pazaryeri_entegrasyonu/duyurular.php";

    /// <summary>
    /// Polls every 20 ms, running DoEvents between checks so pending UI work can complete. The test
    /// fails after the given number of seconds.
    /// </summary>
    internal static void Bekle(Func<bool> kosul, int saniye = 60)
    {
        var sure = Stopwatch.StartNew();
        while (!kosul())
        {
            Assert.True(sure.Elapsed.TotalSeconds < saniye, "zaman aşımı");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Searches child controls recursively; Single fails when the name matches no control or more
    /// than one.
    /// </summary>
    internal static T Bul<T>(Control kap, string ad) where T : Control => (T)kap.Controls.Find(ad, true).Single();

    [Fact]
    public void Giris_bos_alani_ve_yanlis_sifreyi_reddeder_standIn_uyesi_ana_pencereyi_acar() => UiIsParcacigi.Calistir(() =>
    {
        VeritabaniSemasi.Olustur();
        var giris = new Uye_giris();
        giris.Show();
        var mesaj = Bul<Label>(giris, "label3");
        var dugme = Bul<Button>(giris, "button1");

        // With both fields empty, the click only shows a prompt in label3.
        dugme.PerformClick();
        Assert.Contains("girin", mesaj.Text);

        Bul<TextBox>(giris, "textBox1").Text = "uye@example.com";
        Bul<TextBox>(giris, "textBox2").Text = "yanlis-sifre";
        dugme.PerformClick();
        // A wrong password is reported asynchronously, and the window stays open with no main form
        // created.
        Bekle(() => mesaj.Text.Contains("hatalı"));
        Assert.True(giris.Visible);
        Assert.Empty(Application.OpenForms.OfType<Ana_form>());

        Bul<TextBox>(giris, "textBox2").Text = "Deneme123!";
        dugme.PerformClick();
        Bekle(() => Application.OpenForms.OfType<Ana_form>().Any());
        Assert.False(giris.Visible);
        Assert.False(string.IsNullOrEmpty(GlobalSettings.Token));
        Application.OpenForms.OfType<Ana_form>().Single().Dispose();
        giris.Dispose();
    });

    [Fact]
    public async Task Tokenli_istek_standIne_tokenla_ulasir()
    {
        Assert.Null(await Uye_giris.GirisYapAsync("uye@example.com", "Deneme123!"));
        var yanit = JObject.Parse(await OturumServisi.TokenluGetirAsync(Duyurular));
        Assert.True((bool)yanit["success"]);   // duyurular.php yalnız geçerli token'a cevap verir
    }

    [Fact]
    public void Reddedilen_oturum_programi_kapatma_notuyla_kapatir_sonraki_acilis_notu_gosterir()
    {
        // Kapatma süreci kapatır (Environment.Exit); bu yüzden ayrı bir süreçte, programın
        // klasöründe çalışan C# kabuğunda denenir.
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        string not = Path.Combine(bin, "kapatma_notu.txt");
        File.Delete(not);
        // The C# shell is copied next to the program so that -r can load the program's assembly
        // from the working folder.
        File.Copy("/usr/lib/mono/4.5/csharp.exe", Path.Combine(bin, "csharp.exe"), true);
        // The \\\" sequences become \" in the command line and so stay inside the quoted -e
        // argument. If the shutdown does not happen, the script sleeps and exits with 3.
        string kod = "Opencart_Pazaryeri_Entegrasyonu.GlobalSettings.Token = \\\"gecersiz\\\"; "
            + "try { Opencart_Pazaryeri_Entegrasyonu.Services.OturumServisi.TokenluGetirAsync(\\\"" + Duyurular + "\\\").Wait(); } catch { } "
            + "System.Threading.Thread.Sleep(20000); Environment.Exit(3);";
        var kabuk = Process.Start(new ProcessStartInfo("mono", "csharp.exe -r:Opencart_Pazaryeri_Entegrasyonu.exe -e \"" + kod + "\"")
        { WorkingDirectory = bin, UseShellExecute = false });
        try
        {
            Assert.True(kabuk.WaitForExit(60000));
            // Exit code 0 rather than 3 shows the rejected token ended the process before the
            // 20-second sleep ran out.
            Assert.Equal(0, kabuk.ExitCode);
            Assert.Contains("oturum", File.ReadAllText(not));

            // Sonraki açılış: giriş penceresi notu gösterir ve siler.
            string veri = Path.Combine(Path.GetTempPath(), "p1acilis_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(veri);
            var program = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "Opencart_Pazaryeri_Entegrasyonu.exe") + "\"")
            { WorkingDirectory = veri, UseShellExecute = false });
            // Deletion of the note is the sign that the start-up showed it; the program is killed
            // either way.
            try { Bekle(() => !File.Exists(not), 60); }
            finally { program.Kill(); }
        }
        finally
        {
            if (!kabuk.HasExited) kabuk.Kill();
            File.Delete(not);
        }
    }
}
