/*
 * Sends Amazon listing changes in two ways. The batch path splits messages into groups of up to
 * 5,000, uploads each group as a JSON feed document, starts a feed, polls until Amazon finishes,
 * and then reads the result report. The single path sends one listing as a PATCH or PUT with up to
 * three attempts. Both reach the marketplace only through the AmazonApiClient passed in and report
 * progress to richTextBox1 through UIThreadHelper. Every call uses CancellationToken.None, so
 * neither method can be cancelled from outside.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {

        // ---------- Amazon Feed ----------


        /// <summary>
        /// Amazon listing mesajların JSON_LISTINGS feed'i (toplu PATCH). 5.000'lik paketlerle
        /// akar; her paket: feed belgesi oluştur → zarfı UTF-8 yükle → feed aç → işlenene
        /// kadar yokla → sonuç raporunu indirip kabul/red sayısı + ilk hataları log'a yaz.
        /// Dönüş: (kabulEdilen, reddedilen, ulasilamayan) mesaj sayıları.
        /// </summary>
        private async Task<(int kabulEdilen, int reddedilen, int ulasilamayan)> AmazonListingFeedGonderAsync(
            AmazonApiClient api, List<(string sku, string productType, JArray patches)> mesajlar, string etiket)
        {
            // Upper bound of messages per uploaded feed document; the loop below slices the input
            // into groups of this size.
            const int paketBoyutu = 5000;
            int kabulEdilen = 0;
            int reddedilen = 0;
            int ulasilamayan = 0;
            // Ceiling division used only for the progress label: 12,001 messages give
            // (12001+4999)/5000 = 3 groups. An empty list gives 0, the loop never runs, and all
            // three totals return as zero.
            int paketSayisi = (mesajlar.Count + paketBoyutu - 1) / paketBoyutu;

            for (int bas = 0; bas < mesajlar.Count; bas += paketBoyutu)
            {
                int paketNo = bas / paketBoyutu + 1;
                // The last group takes only what remains: with 12,001 messages and bas = 10,000,
                // Math.Min(5000, 2001) yields 2,001.
                var paket = mesajlar.GetRange(bas, Math.Min(paketBoyutu, mesajlar.Count - bas));
                // Any exception from building, uploading, starting or polling lands in the outer
                // catch. That catch counts the whole group as unreachable and lets later groups
                // continue.
                try
                {
                    var mesajDizisi = new JArray();
                    var skuHaritasi = new Dictionary<int, string>();
                    for (int j = 0; j < paket.Count; j++)
                    {
                        // Message ids restart at 1 in every group, so skuHaritasi is rebuilt per
                        // group and only matches this group's result report.
                        int mesajId = j + 1;
                        skuHaritasi[mesajId] = paket[j].sku;
                        mesajDizisi.Add(new JObject
                        {
                            ["messageId"] = mesajId,
                            ["sku"] = paket[j].sku,
                            ["operationType"] = "PATCH",
                            ["productType"] = paket[j].productType,
                            ["patches"] = paket[j].patches
                        });
                    }

                    var zarf = new JObject
                    {
                        ["header"] = new JObject
                        {
                            ["sellerId"] = api.SellerId,
                            ["version"] = "2.0",
                            ["issueLocale"] = "tr_TR"
                        },
                        ["messages"] = mesajDizisi
                    };
                    // These compact UTF-8 bytes are what gets uploaded to the URL returned by the
                    // feed-document step.
                    byte[] icerik = Encoding.UTF8.GetBytes(zarf.ToString(Newtonsoft.Json.Formatting.None));

                    // The order is required: a document id and upload URL must exist before the
                    // upload, and the feed is created from that document id only after the bytes
                    // are uploaded.
                    JObject belge = await api.FeedBelgesiOlusturAsync(CancellationToken.None);
                    string belgeId = belge?["feedDocumentId"]?.ToString();
                    string yuklemeUrl = belge?["url"]?.ToString();
                    if (string.IsNullOrWhiteSpace(belgeId) || string.IsNullOrWhiteSpace(yuklemeUrl))
                        throw new Exception("Feed belgesi oluşturulamadı.");

                    await AmazonApiClient.FeedBelgesiYukleAsync(yuklemeUrl, icerik, CancellationToken.None);

                    string feedId = await api.FeedOlusturAsync(belgeId, CancellationToken.None);
                    if (string.IsNullOrWhiteSpace(feedId))
                        throw new Exception("Feed başlatılamadı.");

                    UIThreadHelper.AppendTextSafe(richTextBox1, etiket + "[FEED] Paket " + paketNo + "/" + paketSayisi + ": "
                        + paket.Count + " mesaj yüklendi (feedId=" + feedId + "). Amazon işliyor...\n");

                    string durum = "";
                    string sonucBelgeId = null;
                    // Polls up to 80 times with 15-second waits, about 20 minutes per group. It
                    // exits early on any of the three terminal states.
                    for (int deneme = 0; deneme < 80; deneme++)
                    {
                        await Task.Delay(15000);
                        JObject feed = await api.FeedGetirAsync(feedId, CancellationToken.None);
                        durum = feed?["processingStatus"]?.ToString() ?? "";
                        sonucBelgeId = feed?["resultFeedDocumentId"]?.ToString();
                        if (durum == "DONE" || durum == "FATAL" || durum == "CANCELLED")
                            break;
                        // Progress is logged only on every fourth poll (deneme 3, 7, 11, …),
                        // roughly once a minute.
                        if (deneme % 4 == 3)
                            UIThreadHelper.AppendTextSafe(richTextBox1, etiket + "[FEED] Paket " + paketNo + " işleniyor... (" + durum + ")\n");
                    }

                    // Anything other than DONE counts the whole group as unreachable: FATAL,
                    // CANCELLED, a status still running after the last poll, or empty. An empty
                    // status is shown as a timeout.
                    if (durum != "DONE")
                    {
                        ulasilamayan += paket.Count;
                        UIThreadHelper.AppendTextSafe(richTextBox1, etiket + "[FEED][ERR] Paket " + paketNo + " sonuçlanmadı (durum: "
                            + (durum == "" ? "zaman aşımı" : durum) + ").\n");
                        continue;
                    }

                    // The defaults assume every message was accepted and none was invalid. They
                    // stand when there is no result document id.
                    int kabul = paket.Count;
                    int gecersiz = 0;
                    if (!string.IsNullOrWhiteSpace(sonucBelgeId))
                    {
                        try
                        {
                            JObject sonucBelgesi = await api.FeedBelgesiGetirAsync(sonucBelgeId, CancellationToken.None);
                            string rapor = await AmazonApiClient.FeedSonucIndirAsync(sonucBelgesi?["url"]?.ToString(),
                                sonucBelgesi?["compressionAlgorithm"]?.ToString(), CancellationToken.None);
                            JObject raporJson = JObject.Parse(rapor);
                            JToken ozet = raporJson["summary"];
                            if (ozet != null)
                            {
                                // If the summary exists but a field is missing or not numeric,
                                // TryParse sets that count to 0 instead of keeping the default.
                                int.TryParse(ozet["messagesAccepted"]?.ToString(), out kabul);
                                int.TryParse(ozet["messagesInvalid"]?.ToString(), out gecersiz);
                            }

                            int hataSayisi = 0;
                            if (raporJson["issues"] is JArray sorunlar)
                            {
                                foreach (var sorun in sorunlar)
                                {
                                    // Only ERROR-severity issues are logged, compared
                                    // case-insensitively; other severities are skipped and do not
                                    // count toward the limit.
                                    if (!string.Equals(sorun?["severity"]?.ToString(), "ERROR", StringComparison.OrdinalIgnoreCase))
                                        continue;
                                    // At most ten errors are written per group; the eleventh ends
                                    // the loop.
                                    if (++hataSayisi > 10)
                                        break;
                                    int.TryParse(sorun?["messageId"]?.ToString(), out int mesajNo);
                                    // If the messageId is missing or unmatched, hataSku stays null
                                    // and the log shows "mesaj" plus the number, which is 0 when
                                    // unparsable.
                                    skuHaritasi.TryGetValue(mesajNo, out string hataSku);
                                    UIThreadHelper.AppendTextSafe(richTextBox1, etiket + "[FEED][ERR] " + (hataSku ?? "mesaj " + mesajNo)
                                        + " → " + KisaMetin(sorun?["message"]?.ToString() ?? "", 160) + "\n");
                                }
                            }
                        }
                        catch (Exception hata)
                        {
                            // When the report cannot be fetched or parsed, the group still counts
                            // as processed. Counts keep whatever values they held at the failure,
                            // which is the all-accepted default if the failure came before the
                            // summary was read.
                            UIThreadHelper.AppendTextSafe(richTextBox1, etiket + "[FEED] Sonuç raporu okunamadı ("
                                + KisaMetin(hata.Message, 100) + "); paket işlendi sayılıyor.\n");
                        }
                    }

                    // Only DONE groups reach this point; unreachable groups were already tallied
                    // and skipped with continue.
                    kabulEdilen += kabul;
                    reddedilen += gecersiz;
                    UIThreadHelper.AppendTextSafe(richTextBox1, etiket + "[FEED] Paket " + paketNo + " bitti: kabul " + kabul
                        + (gecersiz > 0 ? " | geçersiz " + gecersiz : "") + "\n");
                }
                catch (Exception ex)
                {
                    ulasilamayan += paket.Count;
                    UIThreadHelper.AppendTextSafe(richTextBox1, etiket + "[FEED][ERR] Paket " + paketNo + " → " + KisaMetin(ex.Message, 180) + "\n");
                }
            }

            return (kabulEdilen, reddedilen, ulasilamayan);
        }

        /// <summary>
        /// Tek bir Amazon listing'ini gönderir (yamaMi ise PATCH, değilse PUT); en fazla 3 deneme,
        /// 429'da üstel bekleme. Dönüş: (başarılı mı, kısa açıklama).
        /// </summary>
        private static async Task<(bool basarili, string aciklama)> AmazonListingTekGonderAsync(
            AmazonApiClient api, string sku, JObject govde, bool yamaMi)
        {
            // Holds the last thrown exception's message so the final return can report it after
            // every attempt has thrown.
            string sonHata = null;
            for (int deneme = 0; deneme < 3; deneme++)
            {
                try
                {
                    // yamaMi selects ListingYamaAsync for a PATCH, otherwise ListingGonderAsync
                    // for a PUT.
                    JObject yanit = yamaMi
                        ? await api.ListingYamaAsync(sku, govde, CancellationToken.None)
                        : await api.ListingGonderAsync(sku, govde, CancellationToken.None);
                    string durum = yanit?["status"]?.ToString() ?? "";
                    var sorunlar = yanit?["issues"] as JArray;

                    // An ACCEPTED status returns success at once. Any issues that come with it are
                    // reported only as a warning count.
                    if (string.Equals(durum, "ACCEPTED", StringComparison.OrdinalIgnoreCase))
                    {
                        int uyariSayisi = sorunlar != null ? sorunlar.Count : 0;
                        return (true, uyariSayisi > 0 ? "kabul edildi, " + uyariSayisi + " uyari" : "kabul edildi");
                    }

                    // Any other status, including an empty one from a null response, is a
                    // rejection and returns without retrying. Only thrown exceptions lead to
                    // another attempt.
                    string aciklama = "reddedildi";
                    if (sorunlar != null && sorunlar.Count > 0)
                    {
                        var parcalar = new List<string>();
                        // Only the first two issues go into the description, each prefixed with
                        // its first attribute name when one is present.
                        for (int k = 0; k < sorunlar.Count && k < 2; k++)
                        {
                            string mesaj = sorunlar[k]?["message"]?.ToString();
                            string alan = sorunlar[k]?.SelectToken("attributeNames[0]")?.ToString();
                            parcalar.Add((alan != null ? alan + ": " : "") + mesaj);
                        }
                        aciklama = "reddedildi → " + string.Join(" | ", parcalar);
                    }
                    return (false, aciklama);
                }
                catch (Exception ex)
                {
                    sonHata = ex.Message;
                    // Failures are recognised by status-code text in the exception message. A 401
                    // or 403 ends the attempts immediately, without any wait.
                    if (sonHata.Contains("401") || sonHata.Contains("403"))
                        return (false, "yetki hatasi: " + KisaMetin(sonHata, 200));

                    // Rate limiting waits 2000 × 2^deneme ms, capped at Amazon429TavanMs: 2,000 ms
                    // after the first attempt and 4,000 ms after the second. No wait follows the
                    // third attempt.
                    if (sonHata.Contains("429") && deneme < 2)
                    {
                        int bekleme = 2000 * (int)Math.Pow(2, deneme);
                        if (bekleme > Amazon429TavanMs)
                            bekleme = Amazon429TavanMs;
                        await Task.Delay(bekleme);
                    }
                    else if (deneme < 2)
                    {
                        // Other errors get a fixed 2-second pause, again only between attempts.
                        await Task.Delay(2000);
                    }
                }
            }

            // Reached only when all three attempts threw without an early return. It reports the
            // last exception message, or "bilinmeyen" if none was recorded.
            return (false, "hata: " + KisaMetin(sonHata ?? "bilinmeyen", 200));
        }
    }
}
