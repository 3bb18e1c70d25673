using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu;

/// <summary>Tests of stores, rates, SOAP and single products: sign-in at the stand-in back end and a fresh data folder as the working folder.</summary>
static class VeriKlasoruYardim
{
    public static readonly HttpClient Http = new HttpClient();

    public static void GirisYap()
    {
        var g = new StringContent("{\"email\":\"uye@example.com\",\"uye_sifre\":\"Deneme123!\"}", Encoding.UTF8, "application/json");
        var cevap = JObject.Parse(Http.PostAsync(Opencart_Pazaryeri_Entegrasyonu.Services.OturumServisi.LoginUrl, g).Result.Content.ReadAsStringAsync().Result);
        GlobalSettings.Token = (string)cevap["token"];
    }

    /// <summary>A new folder with the program's database schema, made the working folder.</summary>
    public static string VeriKlasoru()
    {
        string k = Path.Combine(Path.GetTempPath(), "p2_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(k);
        VeritabaniSemasi.Olustur(k);
        Directory.SetCurrentDirectory(k);
        return k;
    }

    public static JObject Post(string url, JObject govde)
    {
        var istek = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(govde.ToString(), Encoding.UTF8, "application/json") };
        istek.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
        return JObject.Parse(Http.SendAsync(istek).Result.Content.ReadAsStringAsync().Result);
    }
}
