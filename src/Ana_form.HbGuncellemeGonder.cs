/*
 * Sends stock and price differences to Hepsiburada's listing upload endpoints, records the outcome
 * of each SKU in a sync run, and reads supplier variants from a SQLite table. HbKarariGonderAsync
 * takes a precomputed decision, logs what will change, and sends stock, then prices, through
 * HbStokGonderAsync and HbFiyatGonderAsync without waiting for Hepsiburada's verdict. Both senders
 * shape JSON records and delegate to HbGuncellemeGonderAsync, which drops duplicate SKUs, uploads
 * in batches through HbYuklemeKapisi and, when asked, polls HbYuklemeSonucunuBekleAsync. Polled
 * error codes are turned into readable reasons by HbHataAciklama and into status labels by
 * HbDurumEtiketi. HbVaryantlariOku groups variant rows by product code.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using WinFormsRichTextBox = System.Windows.Forms.RichTextBox;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using Microsoft.Win32;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Net.Http.Headers;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Returns (successful plus pending, campaign-blocked, other failures) for one store, and
        /// writes non-successful rows under a new run whose id is also handed to the caller through
        /// kosuKutusu.
        /// </summary>
        private async System.Threading.Tasks.Task<System.Tuple<int, int, int>> HbKarariGonderAsync(string magaza, string magazaAdi,
            string merchantId, string servisAnahtari,
            System.Threading.CancellationToken ct, string tek,
            bool stokGonder, bool fiyatGonder,
            System.Runtime.CompilerServices.StrongBox<long> kosuKutusu,
            int okunan, HbEsitlemeKarari karar)
        {
            // The decision supplies the difference lists and counters; its Hedefler map is used
            // later to enrich result rows with our stock, price, name and supplier.
            var stokListesi = karar.StokListesi;
            var fiyatListesi = karar.FiyatListesi;
            int bagli = karar.Bagli;
            int kilitliAtlanan = karar.KilitliAtlanan;
            int sifirlanacak = karar.Sifirlanacak;
            int baskaTedarikci = karar.BaskaTedarikci;

            // Locked, frozen or suspended listings are only reported here; they remain in the
            // lists and are still sent. The other-supplier note appears only for a single-supplier
            // run (tek set).
            UIThreadHelper.AppendTextSafe(richTextBox1,
                "[HB][" + magazaAdi + "] " + okunan + " listing, bize bağlı " + bagli + " ürün" + (tek != null ? " (" + tek + ")" : "") + ". "
                + (stokGonder ? "Stok farkı: " + stokListesi.Count : "")
                + (stokGonder && fiyatGonder ? ", " : "")
                + (fiyatGonder ? "fiyat farkı: " + fiyatListesi.Count : "")
                + (stokGonder && sifirlanacak > 0 ? ", stoğu sıfırlanacak: " + sifirlanacak : "")
                + (kilitliAtlanan > 0 ? ", kilitli/dondurulmuş/askıda (yine de gönderiliyor): " + kilitliAtlanan : "")
                + (tek != null && baskaTedarikci > 0 ? ". Başka tedarikçilere ait " + baskaTedarikci + " ürüne dokunulmadı" : "")
                + "\r\n");

            // When nothing differs, no upload is made and no run is started, so kosuKutusu keeps
            // its previous value.
            if (stokListesi.Count == 0 && fiyatListesi.Count == 0)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[HB][" + magazaAdi + "] Her şey güncel; gönderim yapılmadı.\r\n");
                return System.Tuple.Create(0, 0, 0);
            }

            var tumSonuclar = new List<HbGonderimSonucu>();

            // Both calls pass sonucuBekle false, so each returned item is either "Gönderilemedi"
            // or "Sonuç bekleniyor", never a success.
            if (stokListesi.Count > 0)
                tumSonuclar.AddRange(await HbStokGonderAsync(magazaAdi, merchantId, servisAnahtari, stokListesi, richTextBox1, null, ct, sonucuBekle: false).ConfigureAwait(false));

            if (fiyatListesi.Count > 0)
                tumSonuclar.AddRange(await HbFiyatGonderAsync(magazaAdi, merchantId, servisAnahtari, fiyatListesi, richTextBox1, null, ct, sonucuBekle: false).ConfigureAwait(false));

            // The run is started only after the uploads finish, so its id covers rows that already
            // have their upload ids.
            long kosuId = HepsiburadaEsitlemeDb.KosuBaslat(magaza, tek, false);
            if (kosuKutusu != null) kosuKutusu.Value = kosuId;

            var satirlar = new List<HepsiburadaEsitlemeDb.SonucSatiri>();
            // Counts failures per status text, ignoring case, for the summary line.
            var neden = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int basarili = 0, kampanya = 0, hata = 0, gonderimHata = 0;
            foreach (var s in tumSonuclar)
            {
                if (s.Basarili) { basarili++; continue; }
                // A blank status is recorded as "Hata".
                string d = string.IsNullOrWhiteSpace(s.Durum) ? "Hata" : s.Durum;
                neden[d] = (neden.TryGetValue(d, out var c) ? c : 0) + 1;
                // Pending items go into gonderimHata and are later reported with successes in the
                // first tuple value; "Gönderilemedi" falls into hata.
                if (d == "Sonuç bekleniyor") gonderimHata++;
                else if (d == "Kampanya") kampanya++;
                else hata++;
                // If the SKU is not in Hedefler, u stays null and the name, supplier and our stock
                // and price fields are written as null.
                karar.Hedefler.TryGetValue(s.Sku, out var u);
                satirlar.Add(new HepsiburadaEsitlemeDb.SonucSatiri
                {
                    KosuId = kosuId, Magaza = magaza,
                    Tedarikci = tek ?? u?.Tedarikci,
                    Sku = s.Sku, UrunAdi = u?.Ad,
                    Islem = s.Uc == "price-uploads" ? "FİYAT" : "STOK",
                    BizdekiStok = u?.HedefStok, BizdekiFiyat = u?.HedefFiyat,
                    Durum = d, HataMesaji = s.Mesaj, UploadId = s.UploadId
                });
            }
            // Only non-successful results become rows, pending ones included with their upload
            // ids.
            if (satirlar.Count > 0) HepsiburadaEsitlemeDb.SonucYaz(satirlar);
            // Both "farkli" and "gonderilen" use the list counts from before duplicate removal,
            // and "hatali" adds campaign failures to other failures. A single-supplier run gets a
            // label naming the supplier and whether stock, price or both were sent.
            HepsiburadaEsitlemeDb.KosuBitir(kosuId, "TAMAMLANDI",
                new Dictionary<string, int> { { "okunan_listing", okunan }, { "farkli", stokListesi.Count + fiyatListesi.Count }, { "gonderilen", stokListesi.Count + fiyatListesi.Count }, { "basarili", basarili }, { "hatali", hata + kampanya }, { "kilitli", kilitliAtlanan } },
                tek != null ? magazaAdi + " / " + tek + " (elle " + (stokGonder && fiyatGonder ? "stok+fiyat" : stokGonder ? "stok" : "fiyat") + ")" : magazaAdi);

            var neden1 = new System.Text.StringBuilder();
            // Each status adds ", count status" in lower case, e.g. ", 3 sonuç bekleniyor".
            foreach (var kv in neden) neden1.Append(", " + kv.Value + " " + kv.Key.ToLowerInvariant());
            UIThreadHelper.AppendTextSafe(richTextBox1,
                "[HB][ÖZET] " + magazaAdi + ": " + basarili + " güncellendi" + neden1
                + (satirlar.Count > 0 ? "  →  ayrıntı: Hepsiburada menüsü > Gönderim Sonuçları" : "")
                + "\r\n");
            // With the no-wait uploads above, basarili stays 0, so the first value equals the
            // number of pending items.
            return System.Tuple.Create(basarili + gonderimHata, kampanya, hata);
        }

        public System.Threading.Tasks.Task<List<HbGonderimSonucu>> HbStokGonderAsync(string magazaAdi,
            string merchantId, string servisAnahtari,
            List<KeyValuePair<string, int>> liste,
            System.Windows.Forms.RichTextBox log, IProgress<string> ilerleme,
            System.Threading.CancellationToken iptal, bool sonucuBekle = true)
        {
            // Records and SKUs are built from the same list, so index i of both refers to one
            // listing; the downstream dedup and batching rely on this alignment.
            return HbGuncellemeGonderAsync(magazaAdi, merchantId, servisAnahtari, "stock-uploads",
                liste.ConvertAll(x => (object)new { merchantSku = x.Key, availableStock = x.Value }),
                liste.ConvertAll(x => x.Key), log, ilerleme, iptal, sonucuBekle);
        }

        public System.Threading.Tasks.Task<List<HbGonderimSonucu>> HbFiyatGonderAsync(string magazaAdi,
            string merchantId, string servisAnahtari,
            List<KeyValuePair<string, decimal>> liste,
            System.Windows.Forms.RichTextBox log, IProgress<string> ilerleme,
            System.Threading.CancellationToken iptal, bool sonucuBekle = true)
        {
            // Prices go as strings with two decimals in Turkish culture, so 1234.5 becomes
            // "1234,50" (F2 adds no group separators).
            var trC = CultureInfo.GetCultureInfo("tr-TR");
            return HbGuncellemeGonderAsync(magazaAdi, merchantId, servisAnahtari, "price-uploads",
                liste.ConvertAll(x => (object)new { merchantSku = x.Key, price = x.Value.ToString("F2", trC) }),
                liste.ConvertAll(x => x.Key), log, ilerleme, iptal, sonucuBekle);
        }

        /// <summary>
        /// Gönderimi yapar ve (<paramref name="sonucuBekle"/>=true ise) Hepsiburada'nın sonuç listesini bekleyip
        /// her ürünün BAŞARIYLA mı yoksa "neden güncellenmedi" diye mi gittiğini ayırt eder.
        /// Basarili=false olan kayıtların nedeni <see cref="HbGonderimSonucu.Durum"/>,
        /// ayrıntısı <see cref="HbGonderimSonucu.Mesaj"/> alanındadır.</summary>
        private async System.Threading.Tasks.Task<List<HbGonderimSonucu>> HbGuncellemeGonderAsync(string magazaAdi,
            string merchantId, string servisAnahtari,
            string uc, List<object> kayitlar, List<string> skular,
            System.Windows.Forms.RichTextBox log, IProgress<string> ilerleme,
            System.Threading.CancellationToken iptal, bool sonucuBekle = true)
        {
            var sonuclar = new List<HbGonderimSonucu>();
            // An empty list returns an empty result without any HTTP traffic.
            if (kayitlar.Count == 0) return sonuclar;
            // AYNI SKU'LU SATIR İKİ KEZ GÖNDERİLMEZ: tekrarlar ilk görülen kayıt bırakılarak çıkarılır.
            string b;
            {
                // Uses the shared SKU comparer; a null SKU is keyed as "", so only the first
                // null-SKU record survives.
                var gorulen = new HashSet<string>(HepsiburadaGrupKodu.SkuKarsilastirici);
                var tKayit = new List<object>(kayitlar.Count);
                var tSku = new List<string>(skular.Count);
                for (int i2 = 0; i2 < kayitlar.Count; i2++)
                {
                    if (gorulen.Add(skular[i2] ?? ""))
                    {
                        tKayit.Add(kayitlar[i2]);
                        tSku.Add(skular[i2]);
                    }
                }
                // Logs how many were dropped, e.g. 10 records with 2 repeats gives 8 sent and "2
                // tekrar".
                if (tKayit.Count < kayitlar.Count)
                    EsitlemeLog(log, "[HB][GÖNDER][" + magazaAdi + "] Listede aynı SKU birden fazla kez vardı; " + (kayitlar.Count - tKayit.Count) + " tekrar gönderimden çıkarıldı.");
                kayitlar = tKayit;
                skular = tSku;
            }
            // Basic authentication uses the trimmed merchant id and service key; this client is
            // used only for result polling, as the upload gate receives the credentials
            // separately.
            b = Convert.ToBase64String(Encoding.UTF8.GetBytes(merchantId.Trim() + ":" + servisAnahtari.Trim()));
            var utf8 = new UTF8Encoding(false);
            // The 120-second timeout applies to each polling request.
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", b);
                http.DefaultRequestHeaders.Accept.Clear();
                http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                http.DefaultRequestHeaders.UserAgent.ParseAdd("normerex_dev");

                // Consecutive batches of HbPartiBoyutu records, the last taking the remainder
                // through Math.Min.
                for (int bas = 0; bas < kayitlar.Count; bas += HbPartiBoyutu)
                {
                    // Cancellation is checked before each batch; batches already uploaded stay
                    // sent, but the results collected so far are lost with the exception.
                    iptal.ThrowIfCancellationRequested();
                    int adet = Math.Min(HbPartiBoyutu, kayitlar.Count - bas);
                    var parti = kayitlar.GetRange(bas, adet);
                    var partiSkular = skular.GetRange(bas, adet);
                    string b3 = Newtonsoft.Json.JsonConvert.SerializeObject(parti);
                    var govde = utf8.GetBytes(b3);

                    ilerleme?.Report("Gönderiliyor: " + (bas + adet) + " / " + kayitlar.Count);
                    EsitlemeLog(log, "[HB][GÖNDER][" + magazaAdi + "] " + (uc == "price-uploads" ? "fiyat" : "stok") + ": " + adet + " kayıt gönderiliyor...");

                    var cav = await HbYuklemeKapisi.GonderAsync(merchantId, servisAnahtari, uc, govde, s => EsitlemeLog(log, "[HB][GÖNDER][" + magazaAdi + "] " + s), iptal).ConfigureAwait(false);
                    // An upload id is trusted only when the gate reports success.
                    string uploadId = cav.Basarili ? cav.UploadId : null;
                    string sonHata = cav.Hata;

                    if (!cav.Basarili)
                        EsitlemeLog(log, "[HB][GÖNDER][" + magazaAdi + "] Gönderilemedi: " + (sonHata ?? "bilinmeyen hata"));

                    // Without an upload id the whole batch is marked "Gönderilemedi" and the loop
                    // moves on to the next batch instead of stopping.
                    if (string.IsNullOrWhiteSpace(uploadId))
                    {
                        foreach (var sku in partiSkular)
                            sonuclar.Add(new HbGonderimSonucu { Sku = sku, Basarili = false, Durum = "Gönderilemedi",
                                Mesaj = "İstek Hepsiburada'ya iletilemedi" + (sonHata != null ? " (son hata: " + sonHata + ")" : "") + ". Bir sonraki çalıştırmada yeniden gönderilir.",
                                Uc = uc });
                        continue;
                    }

                    // In no-wait mode every SKU of the batch is returned as pending with its
                    // upload id, so it can be queried later.
                    if (!sonucuBekle)
                    {
                        EsitlemeLog(log, "[HB][GÖNDER][" + magazaAdi + "] İletildi. Takip numarası: " + uploadId + " — sonucu koşu sonunda toplu sorulacak.");
                        foreach (var sku in partiSkular)
                            sonuclar.Add(new HbGonderimSonucu { Sku = sku, Basarili = false, Durum = "Sonuç bekleniyor",
                                Mesaj = "Hepsiburada'ya iletildi; sonuç koşu sonunda sorulacak.",
                                UploadId = uploadId, Uc = uc });
                        continue;
                    }

                    EsitlemeLog(log, "[HB][GÖNDER][" + magazaAdi + "] İletildi. Takip numarası: " + uploadId + " — sonucu sorgulanıyor...");
                    ilerleme?.Report("Sonuç bekleniyor (" + (bas + adet) + " / " + kayitlar.Count + ")");

                    // Waits for this batch before sending the next, so batches are processed one
                    // after another.
                    var sonSatirlar = await HbYuklemeSonucunuBekleAsync(http, magazaAdi, merchantId, uc, uploadId, partiSkular, log, iptal).ConfigureAwait(false);
                    sonuclar.AddRange(sonSatirlar.Values);
                }
            }
            return sonuclar;
        }

        /// <summary>
        /// Yükleme sonucu Hepsiburada'da işlenene kadar artan aralıklarla sorgular. Zaman aşımında
        /// <b>varsayılan başarı yazılmaz</b>: ürünler <c>Sonuç bekleniyor</c> olarak işaretlenir.
        /// </summary>
        private async System.Threading.Tasks.Task<Dictionary<string, HbGonderimSonucu>> HbYuklemeSonucunuBekleAsync(HttpClient http, string magazaAdi, string merchantId, string uc, string uploadId, List<string> partiSkular, System.Windows.Forms.RichTextBox log, System.Threading.CancellationToken iptal)
        {
            // Case-insensitive keys let SKUs in Hepsiburada's error list match batch SKUs that
            // differ only in case.
            var sonuc = new Dictionary<string, HbGonderimSonucu>(StringComparer.OrdinalIgnoreCase);
            // İşlenen gönderimde hata mesajı olmayan ürünler başarılı sayılır.
            foreach (var s in partiSkular) sonuc[s] = new HbGonderimSonucu { Sku = s, Basarili = true, Durum = "Güncellendi", Mesaj = "", UploadId = uploadId, Uc = uc };

            string url = "https://listing-external.hepsiburada.com/listings/merchantid/" + merchantId + "/" + uc + "/id/" + uploadId;
            // Waits before each query, including the first; the ten steps add up to 560 seconds
            // (about 9 min 20 s) before giving up.
            int[] merdiven = { 5, 10, 20, 30, 45, 60, 60, 90, 120, 120 };
            for (int deneme = 0; deneme < merdiven.Length; deneme++)
            {
                // Cancellation during the wait throws out of the method instead of returning
                // partial results.
                await System.Threading.Tasks.Task.Delay(merdiven[deneme] * 1000, iptal).ConfigureAwait(false);
                string body;
                try
                {
                    using (var resp = await http.GetAsync(url, iptal).ConfigureAwait(false))
                    {
                        body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                        // A non-success HTTP status uses up one step of the schedule.
                        if (!resp.IsSuccessStatusCode)
                        {
                            EsitlemeLog(log, "[HB][SONUÇ][" + magazaAdi + "] Sorgu HTTP " + (int)resp.StatusCode + "; tekrar denenecek.");
                            continue;
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { EsitlemeLog(log, "[HB][SONUÇ][" + magazaAdi + "] Sorgu hatası: " + ex.Message); continue; }

                Newtonsoft.Json.Linq.JObject o;
                // A body that is not a JSON object is skipped silently and the next step is tried.
                try { o = Newtonsoft.Json.Linq.JObject.Parse(body); } catch { continue; }
                string status = (o["status"] ?? o["Status"])?.ToString() ?? "";
                // Status matching is substring-based and case-insensitive, so any status
                // containing "Done" or "Failed" counts as processed.
                bool islendi = status.IndexOf("Done", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!islendi)
                {
                    EsitlemeLog(log, "[HB][SONUÇ][" + magazaAdi + "] Hepsiburada henüz işliyor (" + (string.IsNullOrWhiteSpace(status) ? "durum yok" : status) + "); beklemeye devam.");
                    continue;
                }

                // The gate is told the upload has finished only once a processed status is seen.
                HbYuklemeKapisi.Bitti(merchantId, uploadId);
                var errors = (o["errors"] ?? o["Errors"]) as Newtonsoft.Json.Linq.JArray;
                // "Failed" with no per-SKU errors means the whole batch was rejected; a "Failed"
                // status that has errors falls through to per-SKU handling.
                if (status.IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0 && (errors == null || errors.Count == 0))
                {
                    // Tüm gönderimin reddi.
                    foreach (var r in sonuc.Values) { r.Basarili = false; r.Durum = "Hata"; r.Mesaj = "Hepsiburada gönderimin tamamını reddetti (durum: " + status + ", takip no: " + uploadId + ")."; }
                    EsitlemeLog(log, "[HB][SONUÇ][" + magazaAdi + "] " + uploadId + " → " + status + "; gönderimin tamamı başarısız.");
                    return sonuc;
                }

                // The "güncellendi" figure in the log is batch size minus this count, so a SKU
                // listed in both arrays is subtracted twice.
                int sorunlu = 0;
                if (errors != null)
                {
                    foreach (var ee in errors)
                    {
                        string merchantSku = (ee["merchantSku"] ?? ee["MerchantSku"])?.ToString();
                        // Entries without a merchantSku cannot be matched and are ignored.
                        if (string.IsNullOrWhiteSpace(merchantSku)) continue;
                        var mesajlar = new List<string>();
                        var errVal = ee["errors"] ?? ee["Errors"];
                        if (errVal is Newtonsoft.Json.Linq.JArray arr)
                            foreach (var e in arr) mesajlar.Add(HbHataAciklama(e?.ToString()));
                        else if (errVal != null)
                            mesajlar.Add(HbHataAciklama(errVal.ToString()));
                        // A SKU that Hepsiburada reports but that was not in this batch gets its
                        // own entry and is returned as well.
                        if (!sonuc.TryGetValue(merchantSku, out var ss)) sonuc[merchantSku] = ss = new HbGonderimSonucu { Sku = merchantSku, UploadId = uploadId, Uc = uc };
                        // The label is taken from the first message that matches a known category;
                        // the full text joins all reasons with " | ".
                        ss.Basarili = false; ss.Durum = HbDurumEtiketi(mesajlar); ss.Mesaj = string.Join(" | ", mesajlar);
                        sorunlu++;
                    }
                }
                // Price validations are read after errors, so for a SKU in both, the status and
                // message here replace the earlier ones.
                var pvErrors = (o["priceValidations"] ?? o["PriceValidations"]) as Newtonsoft.Json.Linq.JArray;
                if (pvErrors != null)
                {
                    foreach (var pe in pvErrors)
                    {
                        string merchantSku = (pe["merchantSku"] ?? pe["MerchantSku"])?.ToString();
                        if (string.IsNullOrWhiteSpace(merchantSku)) continue;
                        string pvType = (pe["type"])?.ToString() ?? "";
                        string minP = (pe["minPrice"])?.ToString();
                        string maxP = (pe["maxPrice"])?.ToString();
                        string pvDesc = (pe["description"])?.ToString();
                        if (!sonuc.TryGetValue(merchantSku, out var ss)) sonuc[merchantSku] = ss = new HbGonderimSonucu { Sku = merchantSku, UploadId = uploadId, Uc = uc };
                        ss.Basarili = false;
                        ss.Durum = "Fiyat kilidi";
                        // E.g. type "MaxLock", minPrice 10, maxPrice 20 gives "Yüksek fiyat
                        // nedeniyle kilitlendi (izinli aralık: 10 – 20)", plus the description
                        // shortened to 300 characters.
                        ss.Mesaj = (pvType == "MaxLock" ? "Yüksek fiyat nedeniyle kilitlendi" : pvType == "MinLock" ? "Düşük fiyat nedeniyle kilitlendi" : "Fiyat kilidi") +
                            (minP != null && maxP != null ? " (izinli aralık: " + minP + " – " + maxP + ")" : "") +
                            (string.IsNullOrWhiteSpace(pvDesc) ? "" : " — " + HbKisalt(pvDesc, 300));
                        sorunlu++;
                    }
                }
                EsitlemeLog(log, "[HB][SONUÇ][" + magazaAdi + "] " + uploadId + " → " + status + "; " + (partiSkular.Count - sorunlu) + " güncellendi, " + sorunlu + " sorunlu.");
                return sonuc;
            }
            // When all steps pass without a processed status, every SKU, including any marked
            // earlier, is reset to pending with the upload id.
            EsitlemeLog(log, "[HB][SONUÇ][" + magazaAdi + "] " + uploadId + " için sonuç zamanında gelmedi; Hepsiburada işlemeye devam ediyor olabilir.");
            foreach (var r in sonuc.Values) { r.Basarili = false; r.Durum = "Sonuç bekleniyor"; r.Mesaj = "Hepsiburada işlemi henüz tamamlamadı (takip no: " + uploadId + ")."; }
            return sonuc;
        }

        /// <summary>Hepsiburada'nın kısa hata kodunu okunabilir sebebe çevirir.</summary>
        private static string HbHataAciklama(string kod)
        {
            // Only the part before the first space, dash or colon is matched, e.g. "ListingFrozen:
            // x" becomes "ListingFrozen"; a separator at position 0 is ignored.
            var t = (kod ?? "").Trim();
            int bosluk = t.IndexOfAny(new[] { ' ', '-', ':' });
            if (bosluk > 0) t = t.Substring(0, bosluk);
            // Matching is case-sensitive, and an unknown code returns the whole trimmed input, not
            // the shortened token.
            switch (t)
            {
                case "DiscountedListingPriceIncrease": return "KAMPANYADA olduğu için güncellenmedi: gönderilen fiyat, indirim süresince geçerli fiyattan yüksek";
                case "DiscountedListingPriceDecrease": return "KAMPANYADA olduğu için güncellenmedi: gönderilen fiyat, indirim süresince geçerli fiyattan düşük";
                case "OutOfPriceRange": return "Fiyat, platformun izin verdiği aralığın dışında";
                case "ListingFrozen": return "Listing kilitli/dondurulmuş, güncellenemiyor";
                case "ListingDeletedRecently": return "Listing silinmiş; güncelleme gönderilemez";
                case "ProductNotFound": return "Hepsiburada kataloğunda böyle bir ürün yok";
                case "MismatchingSkusSpecified": return "HB SKU ile satıcı SKU'su eşleşmiyor";
                case "MerchantAlreadyListedAgainstProduct": return "Ürün mükerrer görünüyor; askıdaki kaydın silinmesi gerekiyor";
                case "restrictedProductBrand": return "Markada satış kısıtı var";
                case "InvalidPrice": return "Fiyat biçimi geçersiz";
                case "InvalidAvailableStock": return "Stok değeri geçersiz";
                case "InvalidDispatchTime": return "Kargoya veriliş süresi geçersiz";
                case "MissingStandardCargoCompany": return "Standart kargo firması eksik";
                case "InvalidMaximumPurchasableQuantity": return "Maksimum satın alınabilir miktar geçersiz";
                default: return string.IsNullOrWhiteSpace(kod) ? "Bilinmeyen hata" : kod.Trim();
            }
        }

        /// <summary>Hata mesajlarından raporlama durum etiketini seçer.</summary>
        private static string HbDurumEtiketi(List<string> mesajlar)
        {
            // Messages are checked in order and the first hit wins; within one message, campaign
            // comes before lock, and lock before price range.
            foreach (var m in mesajlar)
            {
                if (m.StartsWith("KAMPANYADA", StringComparison.OrdinalIgnoreCase)) return "Kampanya";
                // The "ListingFrozen" reason contains "kilitli", so it is labelled "Kilitli".
                if (m.IndexOf("kilitli", StringComparison.OrdinalIgnoreCase) >= 0) return "Kilitli";
                if (m.IndexOf("aralığın dışında", StringComparison.OrdinalIgnoreCase) >= 0) return "Fiyat aralığı";
            }
            return "Hata";
        }

        /// <summary>Tedarikçinin varyantlarını ürün koduna göre gruplayarak barkod, stok ve fiyatıyla getirir.</summary>
        private static Dictionary<string, List<HbVaryant>> HbVaryantlariOku(string tedarikci)
        {
            // Ordinal keys keep product codes that differ only in case in separate groups.
            var sonuc = new Dictionary<string, List<HbVaryant>>(StringComparer.Ordinal);
            var inv = CultureInfo.InvariantCulture;
            using (var conn = new SQLiteConnection(HbOpencartBaglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(HbVaryantSorgusu, conn))
                {
                    // A null supplier is queried as an empty string.
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                        {
                            string kod;
                            var v = HbVaryantSatiriOku(rdr, inv, out kod);
                            // Rows without a product code are skipped, not grouped under an empty
                            // key.
                            if (v == null) continue;
                            List<HbVaryant> l;
                            if (!sonuc.TryGetValue(kod, out l)) sonuc[kod] = l = new List<HbVaryant>();
                            l.Add(v);
                        }
                }
            }
            return sonuc;
        }

        /// <summary>Varyant tablosundan bir satırı okur; ürün kodu yoksa <c>null</c> döner.</summary>
        private static HbVaryant HbVaryantSatiriOku(SQLiteDataReader rdr, CultureInfo inv, out string kod)
        {
            // The product code is trimmed, so codes that differ only in surrounding spaces fall
            // into the same group.
            kod = rdr["urun_kodu"]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(kod)) return null;
            // A stock value that cannot be parsed, a database null included, becomes 0; parsing
            // uses the current culture.
            int stok; if (!int.TryParse(rdr["varyant_stok"]?.ToString(), out stok)) stok = 0;
            // Price is parsed with the invariant culture, so "12.50" reads as 12.50; an
            // unparseable value becomes 0.
            decimal fiyat; if (!decimal.TryParse(rdr["varyant_fiyat"]?.ToString()?.Trim(), NumberStyles.Any, inv, out fiyat)) fiyat = 0m;
            // The barcode is trimmed and becomes "" when missing.
            return new HbVaryant { Barkod = rdr["varyant_barkod"]?.ToString()?.Trim() ?? "", Stok = stok, Fiyat = fiyat };
        }
    }
}
