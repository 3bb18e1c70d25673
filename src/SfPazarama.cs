/*
 * Connects the Pazarama marketplace to the shared SfPlatform flow, making its own authenticated
 * HTTP GET calls for reads and batch checks. OkuAsync looks for each code in the approved product
 * list and then the unapproved one. YanitlariIsle rejects a field when the update response is not
 * 2xx or carries success false; otherwise it stores a "field|batchId" identity. SonucSorgulaAsync
 * polls each stored identity until the batch reports a final status. It then assigns results to
 * the hook's sent items for that field. Finished identities are kept on the instance so later
 * calls skip them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public sealed class SfPazarama : SfPlatform
    {
        public override string Ad { get { return "Pazarama"; } }

        public override Task CalistirAsync(TekUrunKancasi kanca, bool stok, bool fiyat, RichTextBox log)
        {
            return new PazaramaOtomatikStokVeFiyatGuncelleme { OutputRichTextBox = log, TekUrun = kanca }
                .TekUrunCalistirAsync(MagazaAdi, MagazaId, K1, K2, Tedarikci, stok, fiyat);
        }

        /// <summary>
        /// Returns the status code and body text without checking the status, so callers decide
        /// what counts as an error. A token is requested on every call. Exceptions from sending are
        /// not caught in OkuAsync or SonucSorgulaAsync, so they end the whole call.
        /// </summary>
        private async Task<Tuple<int, string>> GetAsync(string url, System.Threading.CancellationToken ct)
        {
            var token = await PazaramaTokenManager.GetTokenAsync(K1, K2).ConfigureAwait(false);
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                using (var res = await Http.SendAsync(req, ct).ConfigureAwait(false))
                {
                    int kod = (int)res.StatusCode;
                    string icerik = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return Tuple.Create(kod, icerik);
                }
            }
        }

        public override async Task<Dictionary<string, SfPyDeger>> OkuAsync(List<string> kodlar, System.Threading.CancellationToken ct)
        {
            var sonuc = new Dictionary<string, SfPyDeger>(StringComparer.OrdinalIgnoreCase);
            foreach (var kod in kodlar)
            {
                var d = new SfPyDeger();
                sonuc[kod] = d;
                bool hepsiOkundu = true;
                // The approved list is queried first; break stops at the first match, so an
                // approved listing wins over an unapproved one.
                foreach (bool onayli in new[] { true, false })
                {
                    var r = await GetAsync("https://isortagimapi.pazarama.com/product/products?Approved=" + (onayli ? "true" : "false")
                        + "&Code=" + Uri.EscapeDataString(kod) + "&Page=1&Size=10", ct).ConfigureAwait(false);
                    // A 404 is read as "no products here" and not as a failure, so hepsiOkundu
                    // stays true.
                    if (r.Item1 == 404) continue;
                    // Any other non-2xx response records the HTTP code and marks the read
                    // incomplete, but the other list is still queried.
                    if (r.Item1 < 200 || r.Item1 >= 300)
                    {
                        hepsiOkundu = false;
                        d.Hata = "HTTP " + r.Item1;
                        continue;
                    }
                    var j = SfPlatform.JsonOku(r.Item2);
                    var es = SfPlatform.Dizi(j, "data", "data.products", "data.items");
                    // A product matches on either code or stockCode, compared ignoring case.
                    var eslesen = es?.FirstOrDefault(x => string.Equals(x["code"]?.ToString(), kod, StringComparison.OrdinalIgnoreCase) || string.Equals(x["stockCode"]?.ToString(), kod, StringComparison.OrdinalIgnoreCase));
                    if (eslesen != null)
                    {
                        d.Bulundu = true;
                        d.Stok = Tam(eslesen["stockCount"]);
                        d.Fiyat = Ondalik(eslesen["salePrice"]);
                        d.Liste = Ondalik(eslesen["listPrice"]);
                        // The status text shows which list the match came from.
                        d.Durum = onayli ? "onaylı" : "onay bekliyor / onaysız";
                        break;
                    }
                }
                // A code counts as read if it was found, or if both queries ended in 2xx or 404.
                // Example: approved 500 and unapproved 404 gives Okundu false and Hata "HTTP 500";
                // a match after an earlier error keeps that Hata while Bulundu is true.
                d.Okundu = d.Bulundu || hepsiOkundu;
            }
            return sonuc;
        }

        public override void YanitlariIsle(TekUrunKancasi kanca)
        {
            foreach (var y in kanca.Yanitlar.ToList())
            {
                string alan = SfPlatform.AlanBul(y.Etiket);
                var govde = SfPlatform.JsonOku(y.Govde);
                // A response succeeds only if it is 2xx and its body's success is not an explicit
                // boolean false. Example: 200 with {"success":false} is rejected, while 200 with
                // no success field or an unparsable body is accepted.
                bool success = y.Http >= 200 && y.Http < 300
                    ? !((govde?["success"] != null && govde["success"].Type == Newtonsoft.Json.Linq.JTokenType.Boolean) && !govde["success"].Value<bool>())
                    : false;
                if (!success)
                {
                    // The message prefers userMessage, then message, then the first 300 characters
                    // of the raw body.
                    string mesaj = govde?["userMessage"]?.ToString() ?? govde?["message"]?.ToString() ?? SfPlatform.Kisa(y.Govde, 300);
                    SfPlatform.AlanReddet(kanca, alan, "Pazarama kabul etmedi (HTTP " + y.Http + "): " + mesaj);
                    continue;
                }
                var data = govde?["data"];
                // data may be the batch id string itself or an object holding batchRequestId or
                // batchId; with neither, nothing is polled.
                var id = data == null ? null : data.Type == Newtonsoft.Json.Linq.JTokenType.String
                    ? data.ToString()
                    : SfPlatform.Ilk(data, "batchRequestId", "batchId")?.ToString();
                if (!string.IsNullOrWhiteSpace(id)) kanca.Kimlik(alan + "|" + id);
            }
        }

        /// <summary>
        /// Identities that reached status 2 or 3, or returned 404; these are never polled again.
        /// </summary>
        private readonly HashSet<string> _biten = new HashSet<string>(StringComparer.Ordinal);

        public override async Task<Dictionary<string, SfIslemSonucu>> SonucSorgulaAsync(TekUrunKancasi kanca, System.Threading.CancellationToken ct)
        {
            var sonuc = new Dictionary<string, SfIslemSonucu>(StringComparer.OrdinalIgnoreCase);
            foreach (var kimlik in kanca.Kimlikler.ToList())
            {
                if (_biten.Contains(kimlik)) continue;
                // Relies on every identity containing '|'; the field is the part before the first
                // '|'.
                int p = kimlik.IndexOf('|');
                string alan = kimlik.Substring(0, p);
                string batchId = kimlik.Substring(p + 1);
                var r = await GetAsync("https://isortagimapi.pazarama.com/product/getProductBatchResult?BatchRequestId=" + Uri.EscapeDataString(batchId), ct).ConfigureAwait(false);
                if (r.Item1 < 200 || r.Item1 >= 300)
                {
                    // A 404 closes the batch without results; other errors leave it open for the
                    // next call, and there is no minimum wait between polls.
                    if (r.Item1 == 404) _biten.Add(kimlik);
                    continue;
                }
                var j = SfPlatform.JsonOku(r.Item2);
                int durum = SfPlatform.Tam(j?.SelectToken("data.status")) ?? 0;
                int basarisiz = SfPlatform.Tam(j?.SelectToken("data.failedCount")) ?? 0;
                // Only statuses 2 and 3 end the batch; any other value, including a missing status
                // read as 0, leaves it to be polled again.
                if (durum != 2 && durum != 3) continue;
                _biten.Add(kimlik);
                foreach (var k in kanca.Kalemler.ToList())
                {
                    // Results are not parsed per item: each sent item of this field is judged
                    // against the whole batch response.
                    if (k.Alan != alan || !kanca.GonderildiMi(k.Kod, k.Alan)) continue;
                    // Status 3 fails every sent item of the field. With status 2, an item fails
                    // only when failedCount is above zero and the raw body contains its code as a
                    // case-insensitive substring; otherwise it succeeds.
                    if (durum == 3) SfPlatform.Birlestir(sonuc, k.Kod, false, SfPlatform.AlanAdi(alan) + ": Pazarama işlemi hata verdi: " + SfPlatform.Kisa(r.Item2, 400));
                    else if (basarisiz > 0 && r.Item2.IndexOf(k.Kod, StringComparison.OrdinalIgnoreCase) >= 0) SfPlatform.Birlestir(sonuc, k.Kod, false, SfPlatform.AlanAdi(alan) + ": Pazarama reddetti: " + SfPlatform.Kisa(r.Item2, 400));
                    else SfPlatform.Birlestir(sonuc, k.Kod, true, SfPlatform.AlanAdi(alan) + " işlendi");
                }
            }
            return sonuc;
        }
    }
}
