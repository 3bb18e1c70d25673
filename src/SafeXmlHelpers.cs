/*
 * Downloads an XML feed over HTTP into a temporary file and checks it before handing back the
 * path. A second method re-checks a file that is already on disk. The download streams the
 * response body into a ".part" file and compares the byte count with Content-Length when the
 * server sends one. It then renames the file to its final ".xml" name and scans it with a
 * forward-only XmlReader for an element matching the expected name. A failed attempt deletes both
 * files and retries after a growing delay. On success the file is left on disk for the caller to
 * remove.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public static class SafeXmlHelpers
    {
        /// <summary>
        /// URL'den XML indir -> geçici dosyaya yaz -> akış olarak geri doğrula.
        /// Doğruluk geçerse geçici dosya yolunu döndürür. Hata durumunda geçici dosyalar silinir.
        /// </summary>
        public static async Task<string> DownloadXmlToTempFileWithVerificationAsync(string url, string expectedRootElementName, int maxRetries = 3, int timeoutSeconds = 300)
        {
            // Decompression is off and Accept-Encoding is cleared below, so the body is requested
            // uncompressed and the bytes written can be compared directly with Content-Length.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.None
            };

            using (var http = new HttpClient(handler))
            {
                // The timeout applies to each SendAsync call separately, not to all retries
                // together.
                http.Timeout = System.TimeSpan.FromSeconds(timeoutSeconds);
                http.DefaultRequestHeaders.AcceptEncoding.Clear();
                http.DefaultRequestHeaders.UserAgent.ParseAdd("PazarApi/1.0 (+safe-download)");

                string tempDir = Path.GetTempPath();
                if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);

                // maxRetries counts total attempts, so the default of 3 allows at most three
                // downloads.
                int attempt = 0;
                while (attempt < maxRetries)
                {
                    attempt++;
                    // Each attempt gets a new GUID name, so leftovers from an earlier attempt
                    // cannot collide. The ".part" suffix keeps the final name from existing until
                    // the bytes are fully written.
                    string tempPath = Path.Combine(tempDir, "feed_" + Guid.NewGuid().ToString("N") + ".xml");
                    string partPath = tempPath + ".part";

                    try
                    {
                        using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                        using (var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead))
                        {
                            // A non-success status throws here, lands in the catch below and
                            // counts as a failed attempt.
                            resp.EnsureSuccessStatusCode();
                            long? contentLen = resp.Content.Headers.ContentLength;
                            long written = 0L;

                            // indir
                            using (var inStream = await resp.Content.ReadAsStreamAsync())
                            using (var outFs = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 131072, useAsync: true))
                            {
                                byte[] buf = new byte[131072];
                                int read;
                                while ((read = await inStream.ReadAsync(buf, 0, buf.Length)) > 0)
                                {
                                    await outFs.WriteAsync(buf, 0, read);
                                    written += read;
                                }
                                await outFs.FlushAsync();
                            }

                            // eğer content-length vardıysa, yazılan ile karşılaştır
                            if (contentLen.HasValue && contentLen.Value != written)
                            {
                                try { if (File.Exists(partPath)) File.Delete(partPath); } catch { }
                                throw new IOException("Eksik indirme: Content-Length ile yazılan bayt eşleşmiyor.");
                            }

                            // taşı
                            if (File.Exists(tempPath)) File.Delete(tempPath);
                            // File.Move throws if the destination exists, hence the delete just
                            // before it.
                            File.Move(partPath, tempPath);

                            // geri doğrula (akış olarak aç, tam parse etmeye gerek yok)
                            using (var fs = new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                // Ignore lets a document with a DOCTYPE be read without the
                                // exception that the default Prohibit setting raises.
                                var readerSettings = new XmlReaderSettings
                                {
                                    DtdProcessing = DtdProcessing.Ignore,
                                    IgnoreWhitespace = true
                                };

                                using (var xr = XmlReader.Create(fs, readerSettings))
                                {
                                    bool found = false;
                                    while (xr.Read())
                                    {
                                        if (xr.NodeType == XmlNodeType.Element)
                                        {
                                            // Matching either name means "item" matches both
                                            // <item> and <ns:item>, while "ns:item" matches only
                                            // the prefixed form.
                                            if (xr.LocalName == expectedRootElementName || xr.Name == expectedRootElementName)
                                            {
                                                found = true;
                                                // Reading stops at the first match, so content after
                                                // that element is not read. Malformed XML before the
                                                // match throws from Read and is retried.
                                                break;
                                            }
                                        }
                                    }

                                    if (!found)
                                    {
                                        // yanlış veya bozuk dosya -> temizle ve hata fırlat (veya retry mekanizması tetiklensin)
                                        File.Delete(tempPath);
                                        throw new XmlException("Beklenen ürün düğümü bulunamadı: " + expectedRootElementName);
                                    }
                                }
                            }

                            // Başarılı -> tempPath döndür
                            return tempPath;
                        }
                    }
                    catch (Exception)
                    {
                        // temizle ve tekrar dene (artan bekleme süresiyle)
                        try { if (File.Exists(partPath)) File.Delete(partPath); } catch { }
                        try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                        // On the last attempt the original exception is rethrown unchanged.
                        if (attempt >= maxRetries) throw;
                        // The wait grows linearly: 2 seconds after the first failure, 4 after the
                        // second.
                        await Task.Delay(System.TimeSpan.FromSeconds(2 * attempt));
                    }
                }
            }
            // Reached only when maxRetries is zero or negative, because every loop attempt either
            // returns or throws on its last pass.
            throw new IOException("İndirme doğrulanamadı.");
        }

        /// <summary>
        /// Unlike the download check, this reads the whole file even after a match. Malformed XML
        /// anywhere makes Read throw XmlException, and a missing element throws after the full
        /// scan.
        /// </summary>
        public static void VerifyXmlComplete(string path, string requiredElementName)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                IgnoreWhitespace = true
            };

            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var xr = XmlReader.Create(fs, settings))
            {
                bool found = false;
                while (xr.Read())
                {
                    if (xr.NodeType == XmlNodeType.Element)
                    {
                        if (xr.LocalName == requiredElementName || xr.Name == requiredElementName)
                        {
                            found = true;
                        }
                    }
                }
                if (!found) throw new XmlException("Beklenen ürün düğümü bulunamadı: " + requiredElementName);
            }
        }
    }
}
