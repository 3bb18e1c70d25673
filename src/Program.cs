using System;
using System.Net;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // Windows Forms UI thread'indeki exception'ı yakala
            Application.ThreadException += (sender, args) =>
            {
                // Hatayı yok et — UI çöküp Main'den çıkmasın
            };

            // Background thread exception'ları da yutsun
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
            };

            // Has to run before any form or control is created, or it throws.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // Every outgoing HTTPS call uses TLS 1.2 only, in place of the framework's default
            // protocol choice.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Bağlantı bekleme kuyruğu sınırı: varsayılan çok düşük (2). 
            // Birden fazla pazaryeri eşzamanlı taramada istekleri kuyrukta bekletiyordu.
            ServicePointManager.DefaultConnectionLimit = 200;
            // Request bodies go out at once instead of waiting for a 100-Continue reply first.
            ServicePointManager.Expect100Continue = false;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Kodun okuyup oluşturmadığı yerel tablolar eksikse oluşturulur.
            VeritabaniSemasi.Olustur();
            Application.Run(new Uye_giris());
        }
    }
}
