/*
 * Sends a JSON payload to a Trendyol endpoint by HTTP POST with Basic authentication and packs the
 * outcome into a ResponseResult. The method builds its own HttpClient with its auth and Accept
 * headers, then posts the payload and reads the body as a string. It then tries to pull a batch or
 * request id from a JSON-object body and a CF-RAY id from the headers or body. Transport failures
 * and parse failures never escape as exceptions.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using WinKeys = System.Windows.Forms.Keys;
using WinMessageBox = System.Windows.Forms.MessageBox;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        private static readonly HttpClient client = new HttpClient();


        private async Task<ResponseResult> TrySendJsonToTrendyolAsync(        
    string endpointUrl,
    string jsonPayload,
    string apiKey,
    string apiSecretKey)
        {
            // Her denemede taze client + temiz header kullan
            using (var client = new HttpClient())
            {
                // Basic credentials are "key:secret" as ASCII and then Base64, so apiKey "a" and
                // secret "b" give "a:b" and then "YTpi".
                var authRaw = $"{apiKey}:{apiSecretKey}";
                var authB64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(authRaw));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authB64);

                // Gerekli başlıklar
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.UserAgent.ParseAdd("PazarApi/1.0");

                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                HttpResponseMessage response;
                string body;
                try
                {
                    // Any exception from sending or reading, such as DNS or timeout, returns
                    // StatusCode -1 with the exception text as Body, which no real HTTP status can
                    // produce.
                    response = await client.PostAsync(endpointUrl, content);
                    body = await response.Content.ReadAsStringAsync();
                }
                catch (Exception ex)
                {
                    return new ResponseResult
                    {
                        IsSuccess = false,
                        StatusCode = -1,
                        Body = ex.ToString()
                    };
                }

                // Sonuçla birlikte ham cevabı geri dön
                var result = new ResponseResult
                {
                    IsSuccess = response.IsSuccessStatusCode,
                    StatusCode = (int)response.StatusCode,
                    Body = body
                };

                // Batch talepse batchRequestId/requestId vs. ayıkla
                try
                {
                    // The body is parsed only when it starts with "{". batchRequestId wins over
                    // requestId, and either goes into BatchRequestId.
                    if (!string.IsNullOrWhiteSpace(body) && body.TrimStart().StartsWith("{"))
                    {
                        dynamic respObj = Newtonsoft.Json.JsonConvert.DeserializeObject(body);
                        if (respObj != null && respObj.batchRequestId != null)
                            result.BatchRequestId = (string)respObj.batchRequestId;
                        else if (respObj != null && respObj.requestId != null)
                            result.BatchRequestId = (string)respObj.requestId;
                    }
                }
                catch { /* sessizce geç */ }

                // Cloudflare Ray-ID varsa yakala
                try
                {
                    // Several CF-RAY header values are joined with spaces. Without the header, the
                    // body is searched instead, so "Ray ID: 8a1b-2c" yields "8a1b-2c".
                    if (response.Headers.Contains("CF-RAY"))
                    {
                        result.RayId = string.Join(" ", response.Headers.GetValues("CF-RAY"));
                    }
                    else
                    {
                        var m = System.Text.RegularExpressions.Regex.Match(body ?? "", @"Ray ID(?:\:|\s)*([0-9a-fA-F\-]+)");
                        if (m.Success) result.RayId = m.Groups[1].Value;
                    }
                }
                catch { }

                // A non-2xx reply is still returned, with IsSuccess false and the raw body kept
                // for the caller.
                return result;
            }
        }
    }
}
