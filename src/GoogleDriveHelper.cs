using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Google Drive oturumu (yedekleme hizmeti için). Oturum bilgisi program klasöründeki
    /// "GoogleDriveToken" klasöründe saklanır; istemci kimliği App.config'ten okunur.
    /// </summary>
    public static class GoogleDriveHelper
    {
        private const string Kullanici = "user";
        private static readonly string[] Kapsamlar = { "https://www.googleapis.com/auth/drive.file" };

        public static string TokenKlasoru => Path.GetFullPath("GoogleDriveToken");

        /// <summary>
        /// Saklı oturum varsa onu kullanır, yoksa tarayıcıda Google girişini başlatır (en çok iki
        /// dakika bekler). Giriş tamamlanmazsa null döner.
        /// </summary>
        public static async Task<DriveService> AuthenticateUserAsync()
        {
            try
            {
                var sirlar = new ClientSecrets
                {
                    ClientId = ConfigurationManager.AppSettings["GoogleDriveClientId"],
                    ClientSecret = ConfigurationManager.AppSettings["GoogleDriveClientSecret"]
                };
                using (var iptal = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
                {
                    UserCredential kimlik = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                        sirlar, Kapsamlar, Kullanici, iptal.Token, new FileDataStore(TokenKlasoru, true), new TarayiciAlicisi());
                    return new DriveService(new BaseClientService.Initializer
                    {
                        HttpClientInitializer = kimlik,
                        ApplicationName = "PazarApi Yedek"
                    });
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Girişin yerel dönüş adresini dinler ve giriş sayfasını tarayıcıda açar. Mono, Process.Start(adres)
        /// ile bir adresi açamaz (xdg-open'ı bulur ama çalıştırmaz); Linux'ta adres xdg-open ile açılır.
        /// </summary>
        private sealed class TarayiciAlicisi : LocalServerCodeReceiver
        {
            protected override bool OpenBrowser(string url)
            {
                if (Environment.OSVersion.Platform != PlatformID.Unix) return base.OpenBrowser(url);
                using (Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false })) { }
                return true;
            }
        }

        /// <summary>Saklı bir Google oturumu (yenilenebilir ya da süresi dolmamış) var mı.</summary>
        public static async Task<bool> IsUserAuthenticatedAsync()
        {
            try
            {
                var token = await new FileDataStore(TokenKlasoru, true).GetAsync<TokenResponse>(Kullanici);
                return token != null && (!string.IsNullOrEmpty(token.RefreshToken) || !token.IsStale);
            }
            catch
            {
                return false;
            }
        }
    }
}
