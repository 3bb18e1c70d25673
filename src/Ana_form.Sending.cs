/*
 * Sends one JSON payload to a Trendyol endpoint with an HTTP PUT under Basic authentication, and
 * turns the outcome into a ResponseResult holding the status, the body, any batch or request id
 * and any Cloudflare Ray ID. A product that failed can then be written as one line to a per-day
 * text file in the HataAlanUrunler folder under the application directory. That line keeps only a
 * code, a SHA-256 of the description, its length, the status, the ray id and a shortened body. The
 * line is appended through a static helper that waits on the shared _fileAppendLock, and short
 * notices go to richTextBox1 through UIThreadHelper.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        // --------------------
        // Yardımcı: tek item Trendyol'a gönder ve cevabı analiz et
        // --------------------
        private async Task<ResponseResult> TryPutJsonToTrendyolAsync(string endpointUrl, string jsonPayload, string apiKey, string apiSecretKey)
        {
            // A new HttpClient is created and disposed on each call, so the default headers set
            // below apply only to this single request.
            using (var client = new HttpClient())
            {
                // The Basic credential is "key:secret" encoded as ASCII and then Base64, and ASCII
                // turns any non-ASCII character into '?'.
                var credentialsString = $"{apiKey}:{apiSecretKey}";
                string base64EncodedCredentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(credentialsString));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", base64EncodedCredentials);
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.UserAgent.ParseAdd("PazarApi/1.0");

                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                HttpResponseMessage response;
                string body;
                try
                {
                    // Failures while sending or while reading the body come back as StatusCode -1,
                    // with the full exception text as Body, instead of as a throw.
                    response = await client.PutAsync(endpointUrl, content);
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

                // IsSuccess is true only for 2xx status codes, while the body is kept whatever the
                // status is.
                var result = new ResponseResult
                {
                    IsSuccess = response.IsSuccessStatusCode,
                    StatusCode = (int)response.StatusCode,
                    Body = body
                };

                // Try to extract batchRequestId from JSON if body looks like JSON
                try
                {
                    // Only a body whose first non-blank character is '{' gets parsed, so arrays
                    // and HTML pages are skipped. batchRequestId wins over requestId, and any
                    // parse or cast error leaves BatchRequestId unset.
                    if (!string.IsNullOrWhiteSpace(body) && body.TrimStart().StartsWith("{"))
                    {
                        dynamic j = JsonConvert.DeserializeObject(body);
                        if (j != null)
                        {
                            if (j.batchRequestId != null)
                                result.BatchRequestId = (string)(j.batchRequestId);
                            else if (j.requestId != null)
                                result.BatchRequestId = (string)(j.requestId);
                        }
                    }
                }
                catch
                {
                    // ignore parse errors
                }

                // Extract Cloudflare Ray ID (header or body)
                try
                {
                    // A CF-RAY header has priority, and several values are joined with spaces.
                    // Otherwise the body is searched, so "Ray ID: 8a1b-2c" yields "8a1b-2c".
                    if (response.Headers.Contains("CF-RAY"))
                    {
                        result.RayId = string.Join(" ", response.Headers.GetValues("CF-RAY"));
                    }
                    else
                    {
                        var m = Regex.Match(body ?? "", @"Ray ID(?:\:|\s)*([0-9a-fA-F\-]+)");
                        if (m.Success)
                        {
                            result.RayId = m.Groups[1].Value;
                        }
                    }
                }
                catch
                {
                    // ignore
                }

                return result;
            }
        }

        // --------------------
        // Hatalı ürünü karantinaya al (hash'le)
        // --------------------
        private async Task WriteErrorProductToFile(dynamic product, string magazaAdi, string tedarikci, ResponseResult result)
        {
            try
            {
                // Each local calendar day gets its own file, named with the yyyy-MM-dd date, and
                // the folder is created on first use.
                string errorFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HataAlanUrunler");
                if (!Directory.Exists(errorFolder)) Directory.CreateDirectory(errorFolder);
                string fileName = Path.Combine(errorFolder, $"HataAlanUrunler_{DateTime.Now:yyyy-MM-dd}.txt");

                // Ürün kodunu güvenli şekilde al
                string kod = "";
                try
                {
                    // The code is the first non-null of barcode, productMainId and stockCode. If a
                    // member lookup or the string assignment throws, kod stays empty.
                    var k = product?.barcode ?? product?.productMainId ?? product?.stockCode ?? "";
                    kod = k;
                }
                catch { }

                // description karakter hash (eğer description property yoksa 0 karakter)
                string desc = "";
                try { desc = product?.description ?? ""; } catch { desc = ""; }

                // The description is logged as 64 uppercase hex characters rather than as text. An
                // empty description still hashes to a fixed value.
                string descHash = "";
                try
                {
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    {
                        var bytes = System.Text.Encoding.UTF8.GetBytes(desc ?? "");
                        var hash = sha.ComputeHash(bytes);
                        descHash = BitConverter.ToString(hash).Replace("-", "");
                    }
                }
                catch { descHash = ""; }

                // bodySnippet: ÖNEMLİ - sadece truncated gövde (max 200 chars)
                string bodySnippet = (result.Body != null && result.Body.Length > 200) ? result.Body.Substring(0, 200).Replace("\n", " ").Replace("\r", " ") : result.Body;

                // SATIR: GİZLİ/HASSAS VERİ SADECE HASH / COUNT / TRUNCATED
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {magazaAdi} | {tedarikci} | {kod} | descHash:{descHash} | descLen:{(desc?.Length ?? 0)} | status:{result.StatusCode} | ray:{result.RayId} | body:{bodySnippet}";
                // Before this, a Body longer than 200 characters is cut to 200 and its line breaks
                // are turned into spaces.
                await AppendLineToFileCompatAsync(fileName, line, Encoding.UTF8);

                // Sadece kod yazdır UI'ya
                UIThreadHelper.AppendTextSafe(this.richTextBox1, $"[LOG] 403 veren ürün karantinaya alındı: {kod}\n");
            }
            catch (Exception ex)
            {
                // Any error while building or writing the line is only shown in the UI and is not
                // rethrown to the caller.
                UIThreadHelper.AppendTextSafe(this.richTextBox1, "[ERR] TXT yazma: " + ex.Message + "\n");
            }
        }

        // --------------------
        // .NET versiyonlarında mevcut olmayabilen AppendAllTextAsync için uyumlu metod:
        // FileStream (FileMode.Append) açıp StreamWriter ile yazıyor.
        // --------------------
        private static async Task AppendLineToFileCompatAsync(string path, string text, Encoding encoding)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // ConfigureAwait(false) is used because nothing after the awaits touches controls, so
            // the continuations need not return to the UI thread.
            await _fileAppendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // FileMode.Append creates a missing file and writes at its end. FileShare.Read
                // lets readers open the file but keeps other writers out.
                using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, bufferSize: 4096, useAsync: true))
                using (var sw = new StreamWriter(fs, encoding))
                {
                    await sw.WriteLineAsync(text).ConfigureAwait(false);
                    await sw.FlushAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                // The lock is released in finally, so a failed open or write does not leave it
                // held for later appends.
                _fileAppendLock.Release();
            }
        }
    }
}
