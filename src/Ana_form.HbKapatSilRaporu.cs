/*
 * Finishes a Hepsiburada "close for sale and delete" run and drives part of the Trendyol
 * stock-and-price update UI on the main form. On the Hepsiburada side, listings not yet marked
 * deleted are queried one by one by merchant SKU, and each listing's flags are refreshed from the
 * response. An authorization error cancels the shared token source, and a UTF-8 report with counts
 * and the undeleted listings is then written to a file. Progress goes to richTextBox1 through
 * HbKapatSilLog. On the Trendyol side, the code adds context-menu entries, asks whether a running
 * full update should stop, reuses one results window, and runs a manual per-store update guarded
 * by a per-store key in _tyElleCalisanlar.
 */
using MySql.Data.MySqlClient;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        // ---------------- Hepsiburada: tedarikçiye ait ilanı SATIŞA KAPAT + SİL ----------------

        /// <summary>Silinmemiş görünen ilanları Hepsiburada'dan tek tek sorgulayıp durumlarını günceller.</summary>
        private async System.Threading.Tasks.Task HbKapatSilTekTekKontrolAsync(HbKapatSilPlan plan,
            List<HbKapatSilAday> kalan, HttpClient http, HbIlanIslem.Hiz hiz, HbKapatSilDurum durum, CancellationTokenSource cts)
        {
            // The token is taken once and passed to every request and to ParalelAsync, so
            // cancelling cts (as HbKapatSilYetkiKontrol does) reaches all of them.
            var ct = cts.Token;

            // Only candidates not already marked deleted are checked; deleted ones keep their
            // state untouched.
            var kontrol = kalan.Where(a => !a.Silindi).ToList();
            // Above the limit nothing is queried at all. The reason is stored in durum.Durduruldu,
            // which the report later reads as an interrupted run. For example, with 600 left and a
            // lower limit, the message starts with "600 ilan" and the method returns.
            if (kontrol.Count > HbKapatSilTekTekAzami)
            {
                durum.Durduruldu = kontrol.Count + " ilan tek tek sorgulanmadı (sınır " + HbKapatSilTekTekAzami
                    + "; Hepsiburada'ya istek seli göndermemek için). Birkaç dakika sonra menüyü yeniden çalıştırın.";
                HbKapatSilLog("[HB][KAPAT-SİL] " + durum.Durduruldu);
                return;
            }
            // SKU'sunda virgül olanlar güvenle sorgulanamaz.
            foreach (var v in kontrol.Where(x => x.Virgul))
                if (v.SonHata == null) v.SonHata = "SKU'da virgül var; durumu API ile doğrulanamıyor — panelden kontrol edin.";
            // Comma SKUs are dropped from the query set after tagging; an error already stored on
            // them is not overwritten.
            kontrol = kontrol.Where(a => !a.Virgul).ToList();
            // If every remaining listing had a comma, no request is sent.
            if (kontrol.Count == 0) return;

            HbKapatSilLog("[HB][KAPAT-SİL] Kalan " + kontrol.Count + " ilan tek tek sorgulanıyor...");
            // The prefix ends at merchantSkuList=, and each listing's escaped SKU is appended to
            // it, so one request asks about one SKU.
            var kok = "https://listing-external.hepsiburada.com/listings/merchantid/" + plan.MerchantId + "?offset=0&limit=10&merchantSkuList=";

            // The lambda writes only to its own candidate's fields; shared counters and the
            // auth-error slot are guarded by Interlocked or a lock.
            await HbIlanIslem.ParalelAsync(kontrol, 10, async a =>
            {
                var r = await HbIlanIslem.IstekAsync(http, hiz, HttpMethod.Get, kok + Uri.EscapeDataString(a.Sku), ct).ConfigureAwait(false);
                // Incremented atomically because lambdas may run concurrently; every answered
                // request counts, including errors.
                Interlocked.Increment(ref durum.SorguIstek);
                // On an authorization error the listing is left as is and the run stops through
                // cancellation.
                if (HbKapatSilYetkiKontrol(r, durum, cts)) return;
                if (r.Key == 404) { a.Silindi = true; a.SonHata = null; return; }        // yoksa silinmiş kabul
                // Any other non-2xx status leaves the listing undeleted with a readable error
                // summary.
                if (r.Key < 200 || r.Key >= 300) { a.SonHata = "Durumu sorgulanamadı — " + HbIlanIslem.HataOzeti(r); return; }

                List<HepsiburadaEsitlemeDb.EnvanterSatiri> liste;
                int toplam;
                bool okundu;
                // Parsing may throw, and it also reports the total row count and whether the shape
                // was recognised through out parameters.
                try { liste = HbListingAyikla(r.Value, out toplam, out okundu); }
                catch (Exception ex) { a.SonHata = "Durumu sorgulanamadı — yanıt okunamadı: " + ex.Message; return; }
                if (!okundu) { a.SonHata = "Durumu sorgulanamadı — yanıt tanınmadı: " + HbKisalt(r.Value, 200); return; }

                // The response may hold other SKUs, so the row is picked with the same SKU
                // comparer used elsewhere rather than by position.
                var satir = liste.FirstOrDefault(x => HepsiburadaGrupKodu.SkuKarsilastirici.Equals(x.Sku, a.Sku));
                if (satir == null)
                {
                    // No match and a zero total means the listing is gone; no match with other
                    // rows present is left undecided.
                    if (toplam == 0) { a.Silindi = true; a.SonHata = null; }
                    else a.SonHata = "Durumu kesinleşmedi — yanıtta başka ilanlar var, aranan yok (süzgeç uygulanmamış olabilir).";
                    return;
                }
                // A blank Hepsiburada SKU in the response keeps the value already known.
                a.HbSku = string.IsNullOrWhiteSpace(satir.HbSku) ? a.HbSku : satir.HbSku.Trim();
                a.Satista = satir.Satista;
                a.Kilitli = satir.Kilitli;
                a.Dondurulmus = satir.Dondurulmus;
                a.Askida = satir.Askida;
                // The listing still exists, so an earlier 2xx delete response is reported as not
                // having taken effect.
                if (a.SonSilme2xx) a.SonHata = "Silme isteği kabul edildi (2xx) ama ilan Hepsiburada'da hâlâ görünüyor.";
            }, HbKapatSilLog, ct).ConfigureAwait(false);
        }

        /// <summary>Yetki hatası alındıysa hatayı kaydedip işlemi durdurur; aynı hatayla daha çok ilan denenmesin diye.</summary>
        private static bool HbKapatSilYetkiKontrol(KeyValuePair<int, string> r, HbKapatSilDurum durum, CancellationTokenSource cts)
        {
            // Non-authorization responses return false so the caller goes on handling them.
            if (!HbIlanIslem.YetkiHatasiMi(r)) return false;
            // Parallel requests can fail together; the lock keeps only the first message.
            lock (durum) { if (durum.YetkiHatasi == null) durum.YetkiHatasi = HbIlanIslem.YetkiMesaji(r.Key); }
            // Cancel can throw if the source is already disposed; this is swallowed so the method
            // still returns true.
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            return true;
        }

        /// <summary>
        /// Raporu yazar: süre, sayılar ve silinemeyen ilanlar. Dosya yolunu döndürür; yazılamazsa null.
        /// </summary>
        private string HbKapatSilRaporYaz(HbKapatSilPlan plan, HbKapatSilDurum durum)
        {
            // Any failure while building or writing the report is logged and turns into a null
            // path.
            try
            {
                var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
                Func<int, string> nf = n => n.ToString("N0", tr);
                var kalan = plan.Adaylar.Where(a => !a.Silindi).ToList();
                // Deleted count is derived: with 120 candidates and 7 still undeleted, 113 are
                // reported as deleted.
                var silinen = plan.Adaylar.Count - kalan.Count;
                // True when either an auth error or a stop reason was recorded; it picks the
                // advice text and the default error per listing.
                var yarimKaldi = durum.YetkiHatasi != null || durum.Durduruldu != null;

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("HEPSİBURADA SATIŞA KAPAT / SİL RAPORU");
                sb.AppendLine("=====================================");
                sb.AppendLine("Mağaza     : " + plan.MagazaAdi + " (" + plan.MerchantId + ")");
                sb.AppendLine("Tedarikçi  : " + plan.Tedarikci);
                sb.AppendLine("Başlangıç  : " + durum.Baslangic.ToString("dd.MM.yyyy HH:mm", tr));
                // Duration is in rounded minutes with a floor of 1, so a 20-second run shows "1
                // dk".
                sb.AppendLine("Bitiş      : " + durum.Bitis.ToString("dd.MM.yyyy HH:mm", tr) + "  ("
                    + Math.Max(1, (int)Math.Round((durum.Bitis - durum.Baslangic).TotalMinutes)) + " dk, "
                    + durum.YapilanTur + " tur)");
                sb.AppendLine();
                sb.AppendLine("Bu tedarikçinin toplam ürünü          : " + nf(plan.ToplamUrun) + "  ("
                    + nf(plan.VaryantliUrun) + " varyantlı ürün, " + nf(plan.VaryantSayisi) + " varyant)");
                sb.AppendLine("Mağazanın Hepsiburada'daki ilanı      : " + nf(plan.EnvanterIlan));
                sb.AppendLine("Eşleşen ürün (varyantsız)             : " + nf(plan.Adaylar.Count(a => a.Tur == HbKapatSilTur.Varyantsiz)));
                sb.AppendLine("Eşleşen varyant                       : " + nf(plan.Adaylar.Count(a => a.Tur == HbKapatSilTur.Varyant)));
                sb.AppendLine("Eşleşen ana ürün kodu (varyantlı ürün): " + nf(plan.Adaylar.Count(a => a.Tur == HbKapatSilTur.AnaKod)));
                sb.AppendLine("Toplam eşleşen ilan                   : " + nf(plan.Adaylar.Count) + "  (işlem başında "
                    + nf(plan.Adaylar.Count(a => a.IlkSatista)) + " tanesi satıştaydı)");
                sb.AppendLine("Silinen                               : " + nf(silinen));
                sb.AppendLine("Hata alan (silinemeyen)               : " + nf(kalan.Count));
                sb.AppendLine();
                sb.AppendLine("Hepsiburada'ya giden istek: satışa kapatma " + nf(durum.KapatIstek)
                    + ", silme " + nf(durum.SilIstek) + ", tek ilan sorgusu " + nf(durum.SorguIstek) + ", kontrol için liste çekimi " + nf(durum.ListeCekim) + ".");
                // An authorization error takes precedence; the stop message is shown only when
                // there is none.
                if (durum.YetkiHatasi != null) { sb.AppendLine(); sb.AppendLine("!!! İŞLEM YARIDA DURDU: " + durum.YetkiHatasi); }
                else if (durum.Durduruldu != null) { sb.AppendLine(); sb.AppendLine("!!! " + durum.Durduruldu); }

                if (kalan.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("SİLİNEMEYEN İLANLAR (" + nf(kalan.Count) + ")");
                    sb.AppendLine("---------------------------------------------");
                    sb.AppendLine("Satıcı SKU | Hepsiburada SKU | Tür | Durum | Son hata");
                    // Rows are sorted by SKU ignoring case so the list is stable and easy to scan.
                    foreach (var a in kalan.OrderBy(x => x.Sku, StringComparer.OrdinalIgnoreCase))
                    {
                        var tur = a.Tur == HbKapatSilTur.Varyant ? "varyant" : (a.Tur == HbKapatSilTur.AnaKod ? "ana kod" : "varyantsız");
                        var durumlar = new List<string>();
                        if (a.Satista) durumlar.Add("satışta");
                        if (a.Kilitli) durumlar.Add("kilitli");
                        if (a.Dondurulmus) durumlar.Add("dondurulmuş");
                        if (a.Askida) durumlar.Add("askıda");
                        // A missing Hepsiburada SKU prints "-". With no stored error, the text
                        // says the listing was not tried if the run stopped, otherwise that it was
                        // retried and is still present.
                        sb.AppendLine(a.Sku + " | " + (a.HbSku ?? "-") + " | " + tur + " | " + (durumlar.Count > 0 ? string.Join(", ", durumlar) : "-")
                            + " | " + (a.SonHata ?? (yarimKaldi ? "işlem durduğu için denenemedi" : "birkaç kez denendi, Hepsiburada'da hâlâ duruyor")));
                    }
                }

                sb.AppendLine();
                sb.AppendLine("ÖNEMLİ");
                sb.AppendLine("------");
                // Exactly one of three advice lines is written: rerun after an interruption, do
                // not rerun when only failures remain, or nothing left to do.
                if (yarimKaldi)
                {
                    sb.AppendLine("• İşlem yarıda kaldı. Sorunu (servis anahtarı / normerex_dev yetkisi / bağlantı) giderdikten");
                    sb.AppendLine("  sonra bu menüyü YENİDEN çalıştırın; yeni çalıştırma yalnız kalan ilanlara işlem yapar.");
                }
                else if (kalan.Count > 0)
                {
                    sb.AppendLine("• Bu işlemi TEKRAR ETMEYİN. Silinemeyen ilanlar her ilan için birkaç kez denendi.");
                    sb.AppendLine("  Hata alan ilanları Hepsiburada mağaza panelinizden kendiniz kontrol edip silin.");
                }
                else sb.AppendLine("• Eşleşen ilanların hepsi silindi; bu işlemi tekrar etmenize gerek yok.");
                sb.AppendLine("• NOT: Bu tedarikçinin aksiyon bekleyen (onay sürecindeki) ürünleri varsa, bunlar");
                sb.AppendLine("  satışa geçtiklerinde NormeRex'den güncelleme ALMAYACAKTIR. Panelden kontrol edin.");
                sb.AppendLine("• Tedarikçiyi bu mağazadan çıkarmayı unutmayın; aksi hâlde ürün gönderimi bu ürünleri");
                sb.AppendLine("  yeniden gönderebilir.");
                sb.AppendLine("• Başka bir programın açtığı, NormeRex kuralına uymayan ilanlara dokunulmadı.");

                var yol = HbIlanIslem.RaporYolu(plan.MagazaAdi, plan.Tedarikci, "silme raporu");
                // UTF8Encoding(true) writes a byte-order mark so Turkish characters open correctly
                // in editors that need one.
                File.WriteAllText(yol, sb.ToString(), new UTF8Encoding(true));
                return yol;
            }
            catch (Exception ex)
            {
                HbKapatSilLog("[HB][KAPAT-SİL] Rapor yazılamadı: " + ex.Message);
                return null;
            }
        }

        private void HbKapatSilLog(string satir)
        {
            // Called from parallel request handlers running after ConfigureAwait(false), so text
            // goes through UIThreadHelper rather than touching the control directly.
            UIThreadHelper.AppendTextSafe(richTextBox1, satir + "\r\n");
        }

        // ---------- Trendyol: tam stok + fiyat güncelleme (yerel, karşılaştırmalı) ----------

        /// <summary>
        /// Çalışan güncellemenin durdurulup durdurulmayacağını SORAR; güncellemeyi yeniden BAŞLATMAZ.
        /// Pencere 15 saniye geri sayar; durdurma düğmesi kutucuk işaretlenince açılır.
        /// </summary>
        internal bool CalisanGuncellemeDurdurulsunMu(string pazaryeri, DateTime baslangic, string ilerleme)
        {
            // Hours appear only from one hour on, so 85 minutes gives "1 sa 25 dk" and 40 minutes
            // gives "40 dk".
            var gecen = DateTime.Now - baslangic;
            var sure = (gecen.TotalHours >= 1 ? ((int)gecen.TotalHours) + " sa " : "") + gecen.Minutes + " dk";
            var ilerlemeSatiri = string.IsNullOrWhiteSpace(ilerleme) ? "" : "Şu an: " + ilerleme + "\n";
            var govde = pazaryeri + " tam stok + fiyat güncellemesi şu an ÇALIŞIYOR.\n"
                + "Başlangıç: " + baslangic.ToString("HH:mm") + "   •   Geçen süre: " + sure + "\n"
                + ilerlemeSatiri + "\n"
                + "•  \"Devam Etsin\" derseniz HİÇBİR ŞEY DEĞİŞMEZ; güncelleme kaldığı yerden sürer. Çoğu durumda doğru seçim budur.\n\n"
                + "•  \"Güncellemeyi Durdur\" derseniz sıradaki mağazalara geçilmez, gönderilmemiş partiler gönderilmez. "
                + pazaryeri + "'a gönderilmiş güncellemeler GERİ ALINMAZ.\n\n"
                + "•  Bu pencere güncellemeyi yeniden BAŞLATMAZ. Yeniden başlatmak istiyorsanız önce bitmesini (ya da durmasını) bekleyin, "
                + "sonra menüden tekrar başlatın.\n\n"
                + "Durdurma düğmesi 15 saniye sonra ve aşağıdaki kutu işaretlenince açılır.";
            // The dialog's boolean result is returned unchanged; 15 is the countdown in seconds
            // that the body text promises.
            return GeriSayimliOnay.Goster(this,
                pazaryeri + " — Tam Stok + Fiyat Güncelleme çalışıyor",
                "⚠  GÜNCELLEME ZATEN ÇALIŞIYOR",
                "Bu tıklama güncellemeyi yeniden başlatmaz.",
                govde,
                "Güncellemeyi DURDURMAK istediğimi okudum ve anladım.",
                "Güncellemeyi Durdur",
                "Devam Etsin (Kapat)",
                15,
                Color.Firebrick,
                680,
                540);
        }

        /// <summary>
        /// Bağlam menüsüne Trendyol tam güncelleme ve envanter satırlarını ekler; eski tam güncelleme satırını gizler.
        /// </summary>
        private void TyEsitlemeMenusunuKur()
        {
            // Without the context menu nothing is added.
            if (contextMenuStrip2 == null) return;

            var item = new ToolStripMenuItem("Tam Stok + Fiyat Güncelleme (karşılaştırmalı)");
            // The new entry starts the full update with false as its argument.
            item.Click += async (s, e) => { await TyTamGuncellemeBaslatAsync(false); };

            // The new entry takes the old entry's index so it appears in its place; if the old
            // entry is absent or not in the menu, it goes at the end.
            int pos = tamStokFiyatGüncellemeToolStripMenuItem != null
                ? contextMenuStrip2.Items.IndexOf(tamStokFiyatGüncellemeToolStripMenuItem)
                : -1;
            if (pos < 0) pos = contextMenuStrip2.Items.Count;
            contextMenuStrip2.Items.Insert(pos, item);

            // The old entry is hidden, not removed, so code that references it still finds it.
            if (tamStokFiyatGüncellemeToolStripMenuItem != null)
                tamStokFiyatGüncellemeToolStripMenuItem.Visible = false;

            var itemEnvanter = new ToolStripMenuItem("Envanter (Trendyol ile karşılaştır)");
            itemEnvanter.Click += (s, e) => TyEnvanterFormunuAc();
            contextMenuStrip2.Items.Add(itemEnvanter);
        }

        /// <summary>Güncelleme sonuçları penceresini açar; açıksa aynı pencereyi öne getirir.</summary>
        public void TySonucFormunuAc()
        {
            // A new window is created only when none exists or the previous one was closed and
            // disposed.
            if (_tySonucFormu == null || _tySonucFormu.IsDisposed)
                _tySonucFormu = new Ty_esitleme_sonuclari(this);
            _tySonucFormu.Show();
            // Restoring the state brings back a minimised window before it is raised.
            _tySonucFormu.WindowState = FormWindowState.Normal;
            _tySonucFormu.BringToFront();
        }

        /// <summary>
        /// Tek mağaza ve tedarikçi için elle başlatılan karşılaştırmalı stok + fiyat güncellemesi.
        /// Aynı mağazada ikinci bir elle güncelleme aynı anda başlatılmaz.
        /// </summary>
        private async Task TyElleKarsilastirmaliGuncelleAsync(string magazaAdi, string sellerId, string tedarikci, string apiKey, string apiSecret)
        {
            string etiket = "[TY][ELLE][" + (magazaAdi ?? "").Trim() + "]";
            // A running full update blocks any manual run, with its progress text shown when
            // available.
            if (_tyTamGuncellemeCalisiyor)
            {
                MessageBox.Show(this,
                    "Trendyol Tam Stok + Fiyat Güncelleme sürüyor" + (string.IsNullOrWhiteSpace(_tyIlerleme) ? "" : " (" + _tyIlerleme + ")") + "." + Environment.NewLine +
                    "Bittikten sonra tekrar deneyin.",
                    "Trendyol Stok ve Fiyat Güncelleme",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Any missing field only logs and returns; no dialog is shown.
            if (string.IsNullOrWhiteSpace(magazaAdi) || string.IsNullOrWhiteSpace(sellerId) || string.IsNullOrWhiteSpace(apiKey)
                || string.IsNullOrWhiteSpace(apiSecret) || string.IsNullOrWhiteSpace(tedarikci))
            {
                TyLog(etiket + " Mağaza ya da tedarikçi bilgisi eksik; işlem yapılmadı.");
                return;
            }

            // TryAdd on the formatted store key fails if a manual run for the same store is
            // already registered.
            string magaza = FormatMagazaForDb(magazaAdi, sellerId);
            if (!_tyElleCalisanlar.TryAdd(magaza, 0))
            {
                MessageBox.Show(this,
                    magazaAdi + " mağazasının elle stok ve fiyat güncellemesi zaten sürüyor." + Environment.NewLine +
                    "Bitince tekrar deneyin.",
                    "Trendyol Stok ve Fiyat Güncelleme",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Records whether the store slot was released early. Without it, finally could remove
            // a slot taken by a newer run started after the early release.
            bool birakildi = false;
            try
            {
                TyLog("");
                TyLog("=== [TY] STOK + FİYAT GÜNCELLEME (karşılaştırmalı) — " + magazaAdi + " / " + tedarikci + " ===");
                TyLog(etiket + " Trendyol'daki ilanlar okunacak; yalnız " + tedarikci + " tedarikçisine ait, stoğu ya da fiyatı farklı olanlar gönderilecek.");

                // Database and HTTP work run off the UI thread; logging goes through TyLog.
                await Task.Run(async () =>
                {
                    TrendyolEsitlemeDb.TablolariHazirla();
                    // The timestamp identifies this run and is passed to both the update and the
                    // result wait.
                    string calistirma = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    var ozet = await TyMagazayiEsitleYalinAsync(calistirma, magazaAdi, sellerId, apiKey, apiSecret,
                        false, CancellationToken.None, tedarikci).ConfigureAwait(false);

                    // Gönderim bitti; sonuç beklenirken aynı mağaza için yeni elle güncelleme başlatılabilir.
                    byte birak;
                    _tyElleCalisanlar.TryRemove(magaza, out birak);
                    birakildi = true;
                    // Cleanup failures are ignored so they cannot abort the result wait.
                    try { TrendyolEsitlemeDb.EskiKayitlariTemizle(); } catch { }

                    // Item2 is the number of products sent; with none sent there is nothing to
                    // wait for.
                    if (ozet.Item2 <= 0)
                        return;

                    TyLog(etiket + " " + ozet.Item2 + " ürün gönderildi; Trendyol'un sonucu bekleniyor...");
                    var kontrolMagaza = new TyMagazaKaydi
                    {
                        Adi = magazaAdi, SellerId = sellerId, ApiKey = apiKey, ApiSecret = apiSecret
                    };
                    var sonuclar = await TyEkranSonuclariniBekleAsync(kontrolMagaza, calistirma, null, null, CancellationToken.None).ConfigureAwait(false);
                    // Results are grouped by key, blank keys become "?", and the largest group
                    // comes first; for example, 40 results with key A and 2 with key B give "A:
                    // 40, B: 2".
                    string kumeler = string.Join(", ", sonuclar.Values.GroupBy(x => string.IsNullOrWhiteSpace(x.Key) ? "?" : x.Key)
                        .OrderByDescending(g => g.Count()).Select(g => g.Key + ": " + g.Count()));
                    TyLog("=== [TY] STOK + FİYAT GÜNCELLEME BİTTİ — " + magazaAdi + " / " + tedarikci + " ===");
                    TyLog("   Gönderilen: " + ozet.Item2 + (kumeler.Length > 0 ? "  →  " + kumeler : ""));
                    TyLog("   Ayrıntı: Trendyol > Envanter (Trendyol ile karşılaştır) > Güncelleme Sonuçları");
                });
            }
            catch (Exception ex)
            {
                // The message is masked before logging because exception text may carry sensitive
                // values.
                TyLog(etiket + "[HATA] " + GunlukMaskesi.Maskele(ex.Message));
            }
            finally
            {
                // The slot is removed here only if the early release inside the task never
                // happened, such as when an exception occurred first.
                if (!birakildi)
                {
                    byte birak;
                    _tyElleCalisanlar.TryRemove(magaza, out birak);
                }
            }
        }
    }
}
