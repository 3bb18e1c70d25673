/*
 * Implements the Trendyol side of the inventory window: it reads a store's listing, compares it
 * with our stock and price targets, sends the chosen updates, and waits for their results. It also
 * holds the retrying POST and the parse and format helpers these steps share. Each public entry
 * point first stores the window's log box in _tyEkGunluk.Value, so TyLog lines also appear in that
 * window. Rows built by TyEnvanterEkraniIcinOkuAsync carry both the Trendyol values (Ty) and the
 * matched target (Hedef), which TyEnvanterEkranindanGonderAsync later turns into JSON items
 * recorded under a run id. TyEkranSonuclariniBekleAsync then polls the database for the pending
 * results of a run string it is given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FuzzySharp;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using OpenAI.Chat;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using TextBox = System.Windows.Forms.TextBox;
using CheckBox = System.Windows.Forms.CheckBox;
using RichTextBox = System.Windows.Forms.RichTextBox;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Sends one JSON body in up to four attempts and returns a TyGonderimCevabi holding the
        /// batch id, an auth flag, an error text, and DegerleDogrula. oncekiBelirsiz turns true
        /// once an attempt may have reached Trendyol without a confirmed answer (timeout,
        /// connection error, 5xx other than 503). From then on every exit asks for verification by
        /// reading the value back, because a resend cannot show whether the earlier attempt was
        /// applied.
        /// </summary>
        private async Task<TyGonderimCevabi> TyPostAsync(HttpClient http, string url, string json, string etiket, CancellationToken ct)
        {
            var cevap = new TyGonderimCevabi();
            bool oncekiBelirsiz = false;
            // Timing starts before the first attempt, so the 10-minute limit also counts the
            // delays between attempts.
            var sure = Stopwatch.StartNew();
            // Yanıt alınamayan denemeler 10 dakikayı aşarsa tekrar denenmez.
            var tekrarSiniri = TimeSpan.FromMinutes(10);
            bool durduruldu = false;

            // Example waits: a 500 without Retry-After waits 15, 30 and 45 s before attempts 2–4.
            // A timeout waits 10, 20 and 30 s.
            for (int deneme = 1; deneme <= 4; deneme++)
            {
                // A stop before attempt 1 throws, so nothing counts as sent. A later stop leaves
                // the loop with durduruldu set, and the final message says the user stopped it.
                if (ct.IsCancellationRequested)
                {
                    // İlk denemeden önce durdurulduysa hiç gönderilmeden çıkılır.
                    if (deneme == 1)
                    {
                        throw new OperationCanceledException(ct);
                    }
                    durduruldu = true;
                    break;
                }

                // The time limit applies only after an uncertain attempt; a run of 429 or 503
                // replies is retried regardless of elapsed time.
                if (deneme > 1 && oncekiBelirsiz && sure.Elapsed > tekrarSiniri)
                {
                    break;
                }

                // This default is used after exceptions; for 429 and 5xx it is replaced by the
                // Retry-After-based value.
                int bekle = 10 * deneme;

                string icerik;
                int kod;
                try
                {
                    // A fresh StringContent is built on each attempt because the using block
                    // disposes it after every send. UTF8Encoding(false) writes no byte-order mark.
                    using (var kalem = new StringContent(json, new UTF8Encoding(false), "application/json"))
                    using (var resp = await http.PostAsync(url, kalem, CancellationToken.None).ConfigureAwait(false))
                    {
                        icerik = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        kod = (int)resp.StatusCode;

                        if (resp.IsSuccessStatusCode)
                        {
                            // Yanıtta batchRequestId yoksa sonuç Trendyol'daki değer okunarak doğrulanır.
                            try { cevap.BatchId = (TyJsonOku(icerik)["batchRequestId"])?.ToString(); }
                            catch { cevap.BatchId = null; }
                            // A blank or unparsable batchRequestId is treated as accepted but
                            // untracked rather than as a failure.
                            if (string.IsNullOrWhiteSpace(cevap.BatchId))
                            {
                                cevap.BatchId = null;
                                cevap.DegerleDogrula = true;
                                cevap.Hata = "Trendyol isteği kabul etti ama takip numarası dönmedi (" + TyKisalt(icerik, 200) + "). Sonuç Trendyol'daki değer okunarak doğrulanacak.";
                            }
                            else
                            {
                                cevap.Hata = null;
                            }
                            return cevap;
                        }

                        // Aynı içerik son 15 dakikada gönderilmişse Trendyol "aynı istek" diye reddeder; sonuç değerlerden doğrulanır.
                        if (TyAyniIstekReddiMi(icerik))
                        {
                            cevap.DegerleDogrula = true;
                            // If an earlier attempt was uncertain, this duplicate rejection shows
                            // that the attempt did arrive, so the message says so instead of
                            // blaming an older send.
                            cevap.Hata = (oncekiBelirsiz
                                ? "İlk deneme Trendyol'a ulaşmış (tekrarı \"aynı istek\" diye reddedildi); takip numarası alınamadı."
                                : "Aynı güncelleme son 15 dakika içinde zaten gönderilmiş (Trendyol: " + TyKisalt(icerik, 200) + ").")
                                + " Sonuç Trendyol'daki değer okunarak doğrulanacak.";
                            return cevap;
                        }

                        // The message is kept for the retry log line and for the final text;
                        // TyKisalt caps the body at 400 characters.
                        cevap.Hata = "HTTP " + kod + ": " + TyKisalt(icerik, 400);

                        // Returns at once without retrying; the Yetki flag lets callers tell
                        // credential problems apart from other failures.
                        if (kod == 401 || kod == 403)
                        {
                            cevap.Yetki = true;
                            // Yetki hatasında istek işlenmemiştir; değer okunarak doğrulamaya gerek yok
                            cevap.DegerleDogrula = false;
                            return cevap;
                        }

                        // 429 and every 5xx code are retried; the kod >= 500 test includes 503.
                        if (kod == 429 || kod >= 500)
                        {
                            // 429/503 istek işlenmeden reddedilir; diğer 5xx hatalarında istek Trendyol'a ulaşmış olabilir.
                            if (kod != 429 && kod != 503)
                            {
                                oncekiBelirsiz = true;
                            }
                            bekle = TyBeklemeSuresi(resp, deneme);
                        }
                        else
                        {
                            // 400 / 413 vb.: Trendyol isteği reddetti. Önceki belirsiz bir deneme varsa sonuç yine doğrulanır.
                            cevap.DegerleDogrula = oncekiBelirsiz;
                            // Every other non-success code lands in this branch and ends the loop
                            // without a retry, including any 3xx that reaches here.
                            if (oncekiBelirsiz)
                            {
                                cevap.Hata += " | Önceki deneme Trendyol'a ulaşmış olabilir; sonuç değer okunarak doğrulanacak.";
                            }
                            return cevap;
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    oncekiBelirsiz = true;
                    cevap.Hata = "İstek zaman aşımına uğradı (Trendyol'a ulaşmış olabilir).";
                }
                catch (HttpRequestException ex)
                {
                    oncekiBelirsiz = true;
                    cevap.Hata = "Bağlantı hatası: " + ex.Message;
                }
                catch (Exception ex)
                {
                    oncekiBelirsiz = true;
                    cevap.Hata = "Beklenmedik hata: " + ex.Message;
                }

                // There is no delay after the fourth attempt; the loop simply ends.
                if (deneme < 4)
                {
                    TyLog(etiket + " Gönderim tamamlanamadı (" + cevap.Hata + "); " + bekle + " sn sonra tekrar denenecek (" + deneme + "/4).");
                    try
                    {
                        await Task.Delay(bekle * 1000, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Bekleme sırasında durduruldu; tekrar denenmez
                        durduruldu = true;
                        break;
                    }
                }
            }

            // Reached after all attempts fail, the 10-minute limit, or a stop. For example, four
            // 503 replies leave oncekiBelirsiz false, so no verification is asked and the text
            // ends with "tekrar denemeler tükendi."
            cevap.DegerleDogrula = oncekiBelirsiz;
            cevap.Hata = (cevap.Hata ?? "Gönderilemedi")
                + (durduruldu ? " — kullanıcı durdurdu, tekrar denenmedi." : " — tekrar denemeler tükendi.")
                + (oncekiBelirsiz ? " Sonuç Trendyol'daki değer okunarak doğrulanacak." : "");
            return cevap;
        }

        /// <summary>Hız sınırı / bakım yanıtlarında Trendyol'un istediği bekleme (sn). Belirtilmemişse deneme numarasıyla büyüyen bekleme.</summary>
        private static int TyBeklemeSuresi(HttpResponseMessage resp, int deneme)
        {
            // Without a Retry-After header the wait is 15, 30, 45 or 60 s for attempts 1–4.
            int sn = 15 * deneme;
            try
            {
                var ra = resp.Headers.RetryAfter;
                // A Retry-After date is turned into seconds from now, which may be negative if the
                // date has passed.
                if (ra?.Delta != null) sn = (int)ra.Delta.Value.TotalSeconds;
                else if (ra?.Date != null) sn = (int)(ra.Date.Value - DateTimeOffset.UtcNow).TotalSeconds;
            }
            catch { }
            // Clamped to 5–120 s. A Retry-After of 300 gives 120, a past date gives 5, and attempt
            // 2 without the header gives 30.
            return Math.Max(5, Math.Min(sn, 120));
        }

        /// <summary>Sonuç tablosuna yazılacak tek bir satırın kaydını hazırlar.</summary>
        private static Services.TrendyolEsitlemeDb.SonucSatiri TyKayit(long kosuId, string calistirma, string magaza, TyHedef h, Services.TrendyolEsitlemeDb.EnvanterSatiri ty, string durum, string mesaj, string islem = null) => new Services.TrendyolEsitlemeDb.SonucSatiri
        {
            KosuId = kosuId, Calistirma = calistirma, Magaza = magaza,
            Tedarikci = h?.Tedarikci, Barkod = ty?.Barkod ?? h?.Barkod, UrunKodu = h?.UrunKodu,
            Islem = islem, HedefStok = h?.HedefStok, HedefFiyat = h?.HedefFiyat, HedefListe = h?.HedefListe,
            TyStok = ty?.Stok, TyFiyat = ty?.SatisFiyati, TyListe = ty?.ListeFiyati, Durum = durum, HataMesaji = mesaj
        };

        /// <summary>
        /// Decimal float parsing keeps prices such as 19.99 exact instead of going through double,
        /// and DateParseHandling.None leaves date strings as text. Null input becomes empty text,
        /// on which JObject.Load throws, as it does for non-object JSON, so callers wrap this in
        /// try.
        /// </summary>
        private static JObject TyJsonOku(string json)
        {
            using (var sr = new StringReader(json ?? ""))
            using (var jr = new JsonTextReader(sr)
            {
                FloatParseHandling = FloatParseHandling.Decimal,
                DateParseHandling = DateParseHandling.None
            })
                return JObject.Load(jr);
        }

        /// <summary>
        /// Returns null for an absent, null or unparsable token. Text is parsed invariantly with
        /// NumberStyles.Number, so "1,234.50" gives 1234.50 and "abc" gives null.
        /// </summary>
        private static decimal? TyOndalik(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined) return null;
            // float/decimal parse her zaman noktayı ondalık kabul eder (tr-TR dahil) — "9.99" => 999 hatası yok
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) return t.Value<decimal>();
            if (decimal.TryParse(t.ToString().Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d)) return d;
            return null;
        }

        private static int? TyTamsayi(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined) return null;
            if (t.Type == JTokenType.Integer)
            {
                long l = t.Value<long>();                       // aşırı değerde OverflowException yerine sınıra kelepçele
                return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, l));
            }
            // Math.Round on a decimal rounds to even: 2.5 gives 2 and 3.5 gives 4.
            if (t.Type == JTokenType.Float) return (int)Math.Round(t.Value<decimal>());
            // Text must be a plain integer: "12.0" gives null here, although the float token 12.0
            // gives 12.
            if (int.TryParse(t.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
            return null;
        }

        /// <summary>
        /// Turns a database cell into text; null and DBNull both become "".
        /// </summary>
        private static string TyMetin(object o) => o == null || o == DBNull.Value ? "" : o.ToString();

        /// <summary>Veritabanından gelen sayı/metin hücresini taşmadan tam sayıya çevirir.</summary>
        private static int TyDbTamsayi(object o)
        {
            // Returns 0 rather than null, so a missing value cannot be told apart from zero.
            if (o == null || o == DBNull.Value) return 0;
            if (o is long || o is int || o is short || o is byte) return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Convert.ToInt64(o)));
            // Fractional values are floored, not rounded: 3.9 gives 3 and -1.5 gives -2.
            if (o is double || o is float || o is decimal) return (int)Math.Floor(Convert.ToDecimal(o));
            // Other types go through int.TryParse with the current culture; a failure gives 0.
            return int.TryParse(o.ToString(), out var i) ? i : 0;
        }

        private static decimal TyDbOndalik(object o)
        {
            if (o == null || o == DBNull.Value) return 0m;
            // short and byte are not in this list, so they go through the text parse below like
            // strings.
            if (o is decimal || o is double || o is float || o is long || o is int) return Convert.ToDecimal(o, CultureInfo.InvariantCulture);
            // NumberStyles.Any with the invariant culture reads "1,234.50" as 1234.50; a failure
            // gives 0.
            return decimal.TryParse(o.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
        }

        /// <summary>
        /// Rounds half away from zero: 2.345 gives 2.35, where banker's rounding would give 2.34.
        /// </summary>
        private static decimal Y2(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Formats with Turkish separators: 1234.5 gives "1.234,50 TL".
        /// </summary>
        private static string TyPara(decimal d) => d.ToString("N2", new CultureInfo("tr-TR")) + " TL";

        private static string TyKisalt(string metin, int uzunluk)
        {
            // Null and empty input both return "".
            if (string.IsNullOrEmpty(metin)) return metin ?? "";
            // Line breaks become spaces so a response body stays on one log line. A cut result
            // ends with "..." and can be up to uzunluk + 3 characters.
            metin = metin.Replace('\r', ' ').Replace('\n', ' ');
            return metin.Length <= uzunluk ? metin : metin.Substring(0, uzunluk) + "...";
        }

        /// <summary>Ana günlüğe, açıksa ek günlüğe de yazar.</summary>
        private void TyLog(string satir)
        {
            // The main log is always written and its errors are not caught. The extra log is
            // written only when set and not disposed, and its errors are swallowed.
            UIThreadHelper.AppendTextSafe(richTextBox1, satir + "\r\n");
            var ek = _tyEkGunluk.Value;
            if (ek != null && !ek.IsDisposed)
            {
                try { UIThreadHelper.AppendTextSafe(ek, satir + "\r\n"); } catch { }
            }
        }

        /// <summary>Envanter ekranının çalıştır/toplu sonuç/kaydet butonları tam güncelleme sürerken başlatılmasın.</summary>
        public bool TyTamGuncellemeCalisiyorMu => _tyTamGuncellemeCalisiyor;

        // -------------------------------------------- Trendyol ENVANTER MERKEZİ ----------------

        public void TyEnvanterFormunuAc()
        {
            // Keeps one window instance; a closed form is disposed, so the next call builds a new
            // one.
            if (_tyEnvanterFormu == null || _tyEnvanterFormu.IsDisposed)
                _tyEnvanterFormu = new Ty_envanter_merkezi(this);
            _tyEnvanterFormu.Show();
            // Setting Normal restores the window if it was minimized before it is brought to the
            // front.
            _tyEnvanterFormu.WindowState = FormWindowState.Normal;
            _tyEnvanterFormu.BringToFront();
        }

        public async Task<List<TyMagazaKaydi>> TyMagazalariGetirAsync()
        {
            var liste = new List<TyMagazaKaydi>();
            // A null store list gives an empty result, not an exception.
            var dizi = await FetchMagazalarAsync(TyMagazaListesiUrl, GlobalSettings.Token).ConfigureAwait(false);
            if (dizi == null) return liste;

            // api_key/api_secret/magaza_id eksik olan magaza atlanir - bos kimlikle guncelleme basarisiz olur.
            foreach (var jt in dizi)
            {
                string id = jt["magaza_id"]?.ToString();
                string key = jt["api_key"]?.ToString();
                string secret = jt["api_secret_key"]?.ToString();
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret)) continue;
                liste.Add(new TyMagazaKaydi { Adi = jt["magaza_adi"]?.ToString(), SellerId = id, ApiKey = key, ApiSecret = secret });
            }
            return liste;
        }

        /// <summary>
        /// A public wrapper that lets the inventory form use the private TyDurumAdi mapping.
        /// </summary>
        public static string TyDurumAdiGenel(string durum) => TyDurumAdi(durum);

        /// <summary>Envanter penceresi için Trendyol listesini okur, yerel veritabanına yazar ve bizim hedeflerle karşılaştırır.</summary>
        public async Task<TyEnvanterEkranVerisi> TyEnvanterEkraniIcinOkuAsync(
            TyMagazaKaydi m, RichTextBox gunluk, IProgress<string> ilerleme, CancellationToken ct)
        {
            // From here on, TyLog calls made while this read runs also write to the given box.
            _tyEkGunluk.Value = gunluk;
            var veri = new TyEnvanterEkranVerisi();
            string etiket = "[TY][" + m.Adi + "]";
            string magaza = FormatMagazaForDb(m.Adi, m.SellerId);

            // yanIs is linked to ct: a user stop cancels the side tasks too, while yanIs.Cancel
            // stops only them and leaves the main read untouched.
            using (var http = TyHttpIstemcisi(m.SellerId, m.ApiKey, m.ApiSecret))
            using (var yanIs = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Özel durumlar ve hedef haritası envanter okumasıyla aynı anda okunur
                var ozelGorevi = TyOzelDurumlariOkuAsync(http, m.SellerId, magaza, etiket, yanIs.Token);
                // The target map is built through Task.Run, so its work runs on the thread pool
                // while the listing downloads.
                var hedefGorevi = Task.Run(() => TyMagazaHedefHaritasiAsync(m.Adi, m.SellerId, etiket, yanIs.Token));

                ilerleme?.Report("Trendyol'daki stok ve fiyatlar okunuyor...");
                TyLog(etiket + " Trendyol'daki stok ve fiyatlar okunuyor...");
                TyEnvanterOkumasi env;
                // The main read uses ct, not yanIs, so cancelling the side tasks never cancels it.
                try { env = await TyEnvanterOkuAsync(http, m.SellerId, null, etiket, ct).ConfigureAwait(false); }
                catch
                {
                    // Okuma başarısız: yan görevler durdurulup bitmeleri beklenir
                    yanIs.Cancel();
                    // Waiting for both side tasks before rethrowing ensures neither is still using
                    // http when the using block disposes it.
                    await TyGorevleriBekleAsync(ozelGorevi, hedefGorevi).ConfigureAwait(false);
                    throw;
                }

                veri.Eksik = env.Eksik;
                veri.YetkiHatasi = env.YetkiHatasi;
                veri.Hata = env.Hata;
                veri.OkunanIcerik = env.OkunanIcerik;
                veri.ToplamIcerik = env.ToplamIcerik;
                // On an auth error or an empty listing, only the counts and error fields are
                // returned; nothing is written to the database or compared.
                if (env.YetkiHatasi || env.Satirlar.Count == 0)
                {
                    yanIs.Cancel();
                    await TyGorevleriBekleAsync(ozelGorevi, hedefGorevi).ConfigureAwait(false);
                    return veri;
                }

                ilerleme?.Report("Kilitli / arşivde / kara listedeki ürünler okunuyor...");
                Dictionary<string, string> ozel;
                // The special statuses are awaited before the targets; if they fail, the target
                // task is cancelled and awaited before the error propagates.
                try { ozel = await ozelGorevi.ConfigureAwait(false); }
                catch
                {
                    yanIs.Cancel();
                    await TyGorevleriBekleAsync(hedefGorevi).ConfigureAwait(false);
                    throw;
                }
                TyOzelDurumlariniUygula(ozel, env.Satirlar);
                // Counted after applying, so only rows that received a special status are
                // included.
                veri.OzelDurumSayisi = env.Satirlar.Count(s => s.TyDurum != null);

                // Okunan listeyi yerel veritabanına kaydet; eksik okunan listede eski kayıtlar temizlenmez
                string alinma = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                try
                {
                    TrendyolEsitlemeDb.TablolariHazirla();
                    TrendyolEsitlemeDb.EnvanterYaz(magaza, env.Satirlar, alinma);
                    // Cleanup runs only when the listing was read completely. A database failure
                    // is logged, and the screen still gets the data.
                    if (!env.Eksik) TrendyolEsitlemeDb.EskiEnvanteriTemizle(magaza, alinma);
                }
                catch (Exception ex) { TyLog(etiket + " Envanter kaydedilemedi: " + ex.Message); }

                ilerleme?.Report("Bizim stok ve fiyatlarımız hazırlanıyor...");
                // An exception from the target map surfaces here and ends the read.
                var hedefler = await hedefGorevi.ConfigureAwait(false);

                ilerleme?.Report("Karşılaştırılıyor...");
                foreach (var s in env.Satirlar)
                {
                    // Cancellation is checked on each row, so a stop during a long comparison ends
                    // the read with an exception.
                    ct.ThrowIfCancellationRequested();
                    var satir = new TyEnvanterSatiri
                    {
                        Barkod = s.Barkod, ContentId = s.ContentId, ProductMainId = s.ProductMainId, StockCode = s.StockCode,
                        TyStok = s.Stok, TyFiyat = s.SatisFiyati, TyListe = s.ListeFiyati, TyDurum = s.TyDurum, Ty = s
                    };
                    // A row with no target keeps Bagli false and shows only the Trendyol values.
                    var h = TyHedefSec(hedefler, s);
                    if (h != null)
                    {
                        // HedefStok on the row comes from TyFarkHesapla's output, not directly
                        // from h.
                        TyFarkHesapla(h, s, out int hedefStok, out bool stokFarkli, out bool fiyatFarkli);
                        satir.Bagli = true;
                        satir.Hedef = h;
                        satir.Tedarikci = h.Tedarikci;
                        satir.UrunKodu = h.UrunKodu;
                        satir.Ad = h.Ad;
                        satir.HedefStok = hedefStok;
                        satir.HedefFiyat = h.HedefFiyat;
                        satir.HedefListe = h.HedefListe;
                        satir.SifirlamaSebebi = h.SifirlamaSebebi;
                        satir.StokFarkli = stokFarkli;
                        satir.FiyatFarkli = fiyatFarkli;
                        veri.BagliSayisi++;
                    }
                    veri.Satirlar.Add(satir);
                }

                // Bizde olup mağazada olmayan ürünler yalnız liste tam okunduysa hesaplanır
                if (env.Eksik) veri.EksikUyarisi = "Trendyol listesi eksik okunduğu için mağazada olmayan ürünler hesaplanmadı; envanteri yeniden çekin.";
                else
                {
                    ilerleme?.Report("Onay bekleyen / reddedilen ürünler okunuyor...");
                    // A null result means the read failed, which is reported separately from an
                    // empty list.
                    var onaysizler = await TyOnaysizBarkodlariOkuAsync(http, m.SellerId, etiket, ct).ConfigureAwait(false);
                    if (onaysizler == null) veri.EksikUyarisi = "Trendyol'daki onay bekleyen / reddedilen ürünler okunamadığı için mağazada olmayan ürünler hesaplanmadı; envanteri yeniden çekin.";
                    else
                    {
                        // Onay bekleyenler de mağazada var sayılır
                        var varOlan = new HashSet<string>(onaysizler, StringComparer.OrdinalIgnoreCase);
                        // The set combines unapproved barcodes, every Trendyol barcode and stock
                        // code, and the special-status keys, trimmed and compared
                        // case-insensitively. A target found under any of these is not reported as
                        // missing.
                        foreach (var s in env.Satirlar)
                        {
                            if (!string.IsNullOrWhiteSpace(s.Barkod)) varOlan.Add(s.Barkod.Trim());
                            if (!string.IsNullOrWhiteSpace(s.StockCode)) varOlan.Add(s.StockCode.Trim());
                        }
                        foreach (var kt in ozel.Keys) if (!string.IsNullOrWhiteSpace(kt)) varOlan.Add(kt.Trim());
                        veri.Eksikler = TyEksikUrunleriHesapla(hedefler, varOlan);
                        veri.EksiklerHazir = true;
                    }
                }
            }
            // Builds a summary such as "[TY][X] Envanter hazır: 120 ürün, bize bağlı 95,
            // kilitli/arşiv/kara liste 3." The parts for special statuses and the incomplete-list
            // warning are empty when they don't apply.
            string[] @is = { etiket, " Envanter hazır: ", veri.Satirlar.Count.ToString(), " ürün, bize bağlı ", veri.BagliSayisi.ToString(), veri.OzelDurumSayisi > 0 ? ", kilitli/arşiv/kara liste " + veri.OzelDurumSayisi : "", veri.Eksik ? " (UYARI: liste eksik okundu)" : "", "." };
            TyLog(string.Concat(@is));
            return veri;
        }

        /// <summary>"Değerleri düzenle" penceresinden giden gönderim. Bağlı olmayan ürünlere ve gönderime kapalı
        /// durumlara dokunulmaz.</summary>
        public async Task<TyEkranGonderimi> TyEnvanterEkranindanGonderAsync(
            TyMagazaKaydi m, List<TyEnvanterSatiri> satirlar, bool stok, bool fiyat, RichTextBox gunluk, CancellationToken ct)
        {
            _tyEkGunluk.Value = gunluk;
            var sonuc = new TyEkranGonderimi { Calistirma = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            string magaza = FormatMagazaForDb(m.Adi, m.SellerId);
            string etiket = "[TY][" + m.Adi + "][Envanter]";
            TrendyolEsitlemeDb.TablolariHazirla();
            // The run row is opened before any item is built, so every record made below carries
            // its kosuId.
            long kosuId = TrendyolEsitlemeDb.KosuBaslat(sonuc.Calistirma, magaza, false);
            // OkunanUrun counts every row passed in, including skipped ones.
            var say = new TrendyolEsitlemeDb.KosuSayaclari { OkunanUrun = satirlar.Count };

            var gidecek = new List<TyGidecek>();
            foreach (var s in satirlar)
            {
                // Skipped means unlinked, without a target or Trendyol data, or in a status closed
                // to sending. Linked rows with nothing to send are not counted as skipped.
                if (!s.Bagli || s.Hedef == null || s.Ty == null || TyGonderimeKapali(s.TyDurum)) { sonuc.Atlanan++; continue; }
                // Differences are recomputed from the row's Hedef and Ty at send time, not taken
                // from the StokFarkli and FiyatFarkli flags set when the screen was read.
                TyFarkHesapla(s.Hedef, s.Ty, out int hedefStok, out bool stokFarkli, out bool fiyatFarkli);
                bool giStok = stok && stokFarkli;
                // A stock-only send also carries a differing price when it raises stock above
                // zero. Example: Trendyol has stock 0 at 100, the target is stock 5 at 120, and
                // only stock is ticked; the item gets quantity 5 and salePrice 120. With a target
                // stock of 0, the price is not sent.
                bool giFiyat = fiyatFarkli && (fiyat || (giStok && hedefStok > 0));
                if (!giStok && !giFiyat) continue;

                // Items contain only the changed fields; prices are rounded to two decimals by Y2.
                var kalem = new JObject { ["barcode"] = s.Barkod };
                if (giStok) kalem["quantity"] = hedefStok;
                if (giFiyat)
                {
                    kalem["salePrice"] = Y2(s.Hedef.HedefFiyat.Value);
                    kalem["listPrice"] = Y2(s.Hedef.HedefListe.Value);
                }
                // The label for a zero stock wins even when a price is also sent, so stock 0 plus
                // price is recorded as "STOK SIFIRLA".
                string yol = giStok && hedefStok == 0 ? "STOK SIFIRLA" : giStok && giFiyat ? "STOK+FİYAT" : giStok ? "STOK" : "FİYAT";
                if (giStok) sonuc.StokGidenler.Add(s.Barkod);
                if (giFiyat) sonuc.FiyatGidenler.Add(s.Barkod);
                // Bagli and Farkli both count only items that will be sent.
                say.Bagli++;
                say.Farkli++;
                if (giStok && hedefStok == 0) say.Sifirlanan++;
                // The record is created with a null status; its message carries the target's
                // SifirlamaSebebi.
                gidecek.Add(new TyGidecek { Kalem = kalem, Kayit = TyKayit(kosuId, sonuc.Calistirma, magaza, s.Hedef, s.Ty, null, s.Hedef.SifirlamaSebebi, yol) });
            }

            try
            {
                // When nothing differs, no HTTP client is created, and the run is still closed
                // with Gonderilen 0.
                if (gidecek.Count > 0)
                {
                    using (var http = TyHttpIstemcisi(m.SellerId, m.ApiKey, m.ApiSecret))
                        sonuc.Gonderilen = await TyPartileriGonderAsync(http, m.SellerId, gidecek, etiket, ct).ConfigureAwait(false);
                }
                say.Gonderilen = sonuc.Gonderilen;
                // A stop that ends the send without an exception is still recorded as DURDURULDU.
                TrendyolEsitlemeDb.KosuBitir(kosuId, ct.IsCancellationRequested ? "DURDURULDU" : "TAMAMLANDI", say, "Envanter ekranından gönderim");
            }
            catch (OperationCanceledException)
            {
                // Durdurulan koşu da o ana kadarki sayılarla kaydedilir
                TrendyolEsitlemeDb.KosuBitir(kosuId, "DURDURULDU", say, "Envanter ekranından gönderim durduruldu");
                throw;
            }
            catch (Exception ex)
            {
                // The run is marked HATA with the exception text, and the exception still reaches
                // the caller.
                TrendyolEsitlemeDb.KosuBitir(kosuId, "HATA", say, ex.Message);
                throw;
            }
            return sonuc;
        }

        /// <summary>Çalıştırmanın bekleyen sonuçlarını artan aralıklarla sorgular; bekleyen kalmayınca ya da
        /// denemeler bitince kaydedilen sonuçları döndürür.</summary>
        public async Task<Dictionary<string, KeyValuePair<string, string>>> TyEkranSonuclariniBekleAsync(
            TyMagazaKaydi m, string calistirma, RichTextBox gunluk, IProgress<string> ilerleme, CancellationToken ct)
        {
            _tyEkGunluk.Value = gunluk;
            string magaza = FormatMagazaForDb(m.Adi, m.SellerId);
            // Eight rounds whose waits total 720 s, so polling ends after about 12 minutes at
            // most.
            var beklemeSn = new[] { 15, 30, 45, 60, 90, 120, 180, 180 };
            for (int tur = 0; tur < beklemeSn.Length; tur++)
            {
                // The pending count is checked before each wait. After the last round there is no
                // recount, and the results are returned as they stand.
                int kalan = TrendyolEsitlemeDb.CalistirmaBekleyenSayisi(magaza, calistirma);
                if (kalan == 0) break;
                ilerleme?.Report("Trendyol'un sonucu bekleniyor (" + kalan + " ürün)...");
                await Task.Delay(TimeSpan.FromSeconds(beklemeSn[tur]), ct).ConfigureAwait(false);
                try
                {
                    // Errors while resolving pending items are only logged, so the next round
                    // tries again; cancellation still propagates.
                    await TyBekleyenleriCozAsync(ct, true).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { TyLog("[TY] Sonuç sorgulanamadı: " + ex.Message); }
            }
            // Returns the saved results even when some items are still pending.
            return TrendyolEsitlemeDb.CalistirmaSonuclari(magaza, calistirma);
        }
    }
}
