/*
 * Holds small state objects that carry a form reference, store credentials and per-product
 * settings into async helpers. The batch sender posts a list of items and, on each HTTP 403 reply,
 * splits the list in halves and retries each half until single items remain; single items that
 * still get a 403 are written to an error file and collected. The Trendyol scope forwards its
 * fields to form methods. The first-shown scope runs one disk refresh. The IDX scope builds a
 * product JSON object and writes reason lines only in single mode.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        private sealed partial class ParcaGonderimKapsami
        {
            /// <summary>
            /// Sends seg whole, then on a 403 splits it at Count/2 and recurses left then right,
            /// one after the other; for 5 items that gives halves of 2 and 3. A null or empty list
            /// returns at once.
            /// </summary>
            internal async Task ParcaGonderAsync(List<dynamic> seg)
            {
                if (seg == null || seg.Count == 0)
                    return;

                // A single item cannot be split further, so a 403 here marks it as bad: it is
                // logged to the error file and added to bad. Other failures are not recorded.
                if (seg.Count == 1)
                {
                    string tekJson = JsonConvert.SerializeObject(new { Items = seg }, Formatting.Indented);
                    ResponseResult tekSonuc = await form1.TrySendJsonToTrendyolAsync(endpointUrl, tekJson, apiKey, apiSecretKey);
                    if (!tekSonuc.IsSuccess && tekSonuc.StatusCode == 403)
                    {
                        await form1.WriteErrorProductToFile(seg[0], magazaAdi, tedarikci, tekSonuc);
                        bad.Add(seg[0]);
                    }
                    // Random.Next's upper bound is exclusive, so the pause after each single-item
                    // send is 250 to 799 ms.
                    await Task.Delay(new Random().Next(250, 800));
                    return;
                }

                string jsonToSend = JsonConvert.SerializeObject(new { Items = seg }, Formatting.Indented);
                ResponseResult response = await form1.TrySendJsonToTrendyolAsync(endpointUrl, jsonToSend, apiKey, apiSecretKey);
                if (response.IsSuccess)
                    return;
                // Only a 403 leads to splitting; any other failure ends this segment without retry
                // or record.
                if (response.StatusCode != 403)
                    return;

                int mid = seg.Count / 2;
                var left = seg.Take(mid).ToList();
                var right = seg.Skip(mid).ToList();

                await ParcaGonderAsync(left);
                await ParcaGonderAsync(right);
            }
        }
        private sealed class TrendyolGorevKapsami
        {
            public Ana_form form1;
            public string magazaAdi;
            public string magazaId;
            public string tedarikciName;
            public string apiKey;
            public string apiSecretKey;
            internal async Task UrunGuncelleAsync()
            {
                await form1.TrendyolUrunGuncellemeAsync(magazaAdi, magazaId, tedarikciName, apiKey, apiSecretKey);
            }

            internal async Task JsonOlusturAsync()
            {
                await form1.BuildJsonForTedarikciAsync(magazaAdi, magazaId, tedarikciName, apiKey, apiSecretKey, null, null, null, null, null, null);
            }

            internal async Task ArsivleVeSilAsync()
            {
                await form1.TrendyolArsivleVeSilAsync(magazaAdi, magazaId, tedarikciName, apiKey, apiSecretKey);
            }
        }
        private sealed class IlkGosterimKapsami
        {
            public EventHandler ilkOkuma;
            public Ana_form form1;

            internal async void FormIlkGosterildi(object s, EventArgs e)
            {
                // Unsubscribing before the refresh means it runs on the first Shown event only;
                // ilkOkuma must hold the same delegate that was attached. ConfigureAwait(true)
                // resumes on the UI thread.
                form1.Shown -= ilkOkuma;
                await form1.DiskDurumunuYenileAsync().ConfigureAwait(true);
            }
        }
        private sealed class IdxUrunKapsami
        {
            public bool tekMod;
            public RichTextBox rtbIdxLog;
            public long? kargoFirmaId;

            internal void NedenYaz(string neden)
            {
                if (tekMod)
                {
                    UIThreadHelper.AppendTextSafe(rtbIdxLog, "[NEDEN][IDX] " + neden + "\n");
                }
            }

            /// <summary>
            /// kod fills both barcode and vendorStockCode. bilgi is passed by ref but only read
            /// here.
            /// </summary>
            internal JObject UrunJsonOlustur(string kod, int adet, decimal satis, decimal liste, JArray ozellikler, ref IdxUrunBilgisi bilgi)
            {
                JObject urun = new JObject
                {
                    ["barcode"] = kod,
                    ["title"] = bilgi.urunAdi,
                    ["productMainId"] = bilgi.productMainId,
                    ["brandId"] = bilgi.brandId,
                    ["categoryId"] = bilgi.categoryId,
                    ["inventoryQuantity"] = adet,
                    ["vendorStockCode"] = kod,
                    ["desi"] = bilgi.desi,
                    ["description"] = bilgi.aciklama,
                    ["price"] = satis,
                    ["comparePrice"] = liste,
                    ["vatRate"] = bilgi.vatRate,
                    ["images"] = bilgi.imageArr,
                    ["attributes"] = ozellikler
                };
                // When kargoFirmaId is null, the cargoCompanyId key is left out entirely rather
                // than set to null.
                if (kargoFirmaId.HasValue)
                {
                    urun["cargoCompanyId"] = kargoFirmaId.Value;
                }
                return urun;
            }
        }
        /// <summary>
        /// desi and vatRate are strings, so they go into the product JSON as string values, not
        /// numbers.
        /// </summary>
        private sealed class IdxUrunBilgisi
        {
            public string urunAdi;
            public string productMainId;
            public string brandId;
            public string categoryId;
            public string desi;
            public string aciklama;
            public JArray imageArr;
            public string vatRate;
        }
    }
}
