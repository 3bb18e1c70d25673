/*
 * Keeps İdefix stock and prices current by comparison and drives several Hepsiburada listing jobs
 * from the main form. For İdefix, listings are read into a per-store work area of a local
 * comparison database and each linked supplier's targets are written beside them. Only rows that
 * differ are then sent; if listings can't be read, each supplier is updated the older way instead.
 * Runs for the same store are serialized by a semaphore held in `_idxKarsilastirmaKilitleri`, and
 * the store's rows are released when a run ends. The Hepsiburada part reads store–supplier links
 * from SQLite and uploads dispatch times in batches, waiting on each upload's result. It also
 * closes then deletes a supplier's listings after user confirmation, guarded per store by
 * `HbIlanIslem`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>Karşılaştırmalı güncellemede neyin güncelleneceği.</summary>
        internal enum KarsilastirmaTuru { Stok, Fiyat, Hepsi }

        /// <summary>
        /// Karşılaştırma başarısız olduğunda mağazayı elle seçilen tedarikçilerle eski yöntemle günceller.
        /// </summary>
        private async Task IdxEskiYolaDonAsync(string magazaAdi, string magazaId, string apiKey, string apiSecretKey,
            List<string> tedarikciler, KarsilastirmaTuru tur)
        {
            // Suppliers are handled one by one in list order; a failure for one supplier is only
            // logged and does not stop the remaining suppliers.
            foreach (var tedarikci in tedarikciler)
            {
                // Stock runs for `Stok` and `Hepsi`; a stock failure is caught separately so the
                // price step below still runs.
                if (tur != KarsilastirmaTuru.Fiyat)
                {
                    try { await idefix_manuel_stok_guncelleme(magazaAdi, magazaId, tedarikci, apiKey, apiSecretKey).ConfigureAwait(false); }
                    catch (Exception ex) { IdxKLog("[İDEFİX][ESKİ YOL][HATA] " + magazaAdi + " / " + tedarikci + " stok: " + GunlukMaskesi.Maskele(ex.Message)); }
                }

                // Price runs for `Fiyat` and `Hepsi`, independently of whether the stock call
                // threw.
                if (tur != KarsilastirmaTuru.Stok)
                {
                    try { await idefix_manuel_fiyat_guncelleme(magazaAdi, magazaId, tedarikci, apiKey, apiSecretKey).ConfigureAwait(false); }
                    catch (Exception ex) { IdxKLog("[İDEFİX][ESKİ YOL][HATA] " + magazaAdi + " / " + tedarikci + " fiyat: " + GunlukMaskesi.Maskele(ex.Message)); }
                }
            }
        }

        /// <summary>
        /// "Mevcutları Karşılaştırarak Güncelle" — İdefix'teki ilanlar okunur, tedarikçilerin ürünlerinden hedef
        /// stok ve fiyatlar yazılır, yalnızca farklı olanlar İdefix'e gönderilir. İlanlar okunamazsa eski
        /// yönteme dönülür.
        /// </summary>
        private async Task IdxMagazayiKarsilastirmaliGuncelleAsync(string magazaAdi, string magazaId, string apiKey, string apiSecretKey,
            List<string> tedarikciler, KarsilastirmaTuru tur)
        {
            string etiket = tur == KarsilastirmaTuru.Stok ? "[IDX-STOK][KARŞILAŞTIRMA]"
                          : tur == KarsilastirmaTuru.Fiyat ? "[IDX-FİYAT][KARŞILAŞTIRMA]"
                          : "[İDEFİX][KARŞILAŞTIRMA]";
            // This formatted store value is the key for both the semaphore and all comparison
            // rows, so every step below must use the same string.
            string magaza = FormatMagazaForDb(magazaAdi, magazaId);

            // Checked before taking the lock, so a store with missing credentials returns at once
            // and never holds or waits on the semaphore.
            if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecretKey) || string.IsNullOrWhiteSpace(magazaId))
            {
                IdxKLog(etiket + " " + magazaAdi + " → API bilgisi eksik; mağaza atlandı.");
                return;
            }
            if (tedarikciler == null || tedarikciler.Count == 0)
            {
                IdxKLog(etiket + " " + magazaAdi + " → bağlı tedarikçi yok; mağaza atlandı.");
                return;
            }

            // One semaphore per store key, created on first use with a single slot; two runs on
            // the same store wait for each other, while different stores proceed in parallel.
            var kilit = _idxKarsilastirmaKilitleri.GetOrAdd(magaza, _ => new SemaphoreSlim(1, 1));
            // The wait happens before `IdxKarsilastirmaBasla`, and the finally block below
            // releases the slot on every exit from the try, including the early returns.
            await kilit.WaitAsync().ConfigureAwait(false);
            IdxKarsilastirmaBasla();
            try
            {
                IdxKarsilastirmaDbHazirla();
                // Leftover rows for this store are cleared so listings or targets from an earlier
                // run can't be mixed into this comparison.
                IdxKarsilastirmaTemizle(magaza);
                string turAdi = tur == KarsilastirmaTuru.Stok ? "STOK" : tur == KarsilastirmaTuru.Fiyat ? "FİYAT" : "STOK + FİYAT";

                IdxKLog("");
                IdxKLog("=== [İDEFİX][KARŞILAŞTIRMALI " + turAdi + "] " + magazaAdi + " (" + string.Join(", ", tedarikciler) + ") ===");
                IdxKLog(etiket + " " + magazaAdi + " → İdefix'teki envanter (stok ve fiyatlar) okunuyor...");

                var api = new IdefixApiClient(apiKey, apiSecretKey, magazaId);
                // Listings are stored under the `magaza` key; `Tamam` false means the read failed,
                // which is different from a read that returned nothing.
                IdxIlanSonucu ilanlar = await IdxIlanlariCekAsync(api, magaza, magazaAdi, etiket).ConfigureAwait(false);
                if (!ilanlar.Tamam)
                {
                    // İlanlar okunamadı; eski yöntemle tedarikçinin tüm ürünleri gönderilir.
                    IdxKLog(etiket + "[UYARI] " + magazaAdi + " → " + ilanlar.Sebep +
                        ". Stoklar güncel kalsın diye bu mağazada eski yöntemle tedarikçinin tüm ürünleri gönderiliyor.");
                    // Partial rows from the failed read are discarded before falling back; any
                    // error here is ignored so the fallback still runs.
                    try { IdxKarsilastirmaTemizle(magaza); } catch { }
                    await IdxEskiYolaDonAsync(magazaAdi, magazaId, apiKey, apiSecretKey, tedarikciler, tur).ConfigureAwait(false);
                    return;
                }
                // The count is taken from the stored rows, not from the fetch result.
                int ilanSayisi = IdxIlanSayisi(magaza);
                // An empty but successful read ends the run without the fallback, so nothing is
                // pushed to a store that reports no listings.
                if (ilanSayisi == 0)
                {
                    // Liste boş döndü; eski yola dönülmez, gönderim yapılmaz.
                    IdxKLog(etiket + " " + magazaAdi + " → İdefix envanterinde ilan yok; gönderim yapılmadı.");
                    return;
                }
                IdxKLog(etiket + " " + magazaAdi + " → İdefix envanterinde " + ilanSayisi + " ilan okundu.");

                // Collects at most 3 of our generated codes across all suppliers, used only in the
                // no-match diagnostic below.
                var ornekBizimKodlar = new List<string>();
                foreach (var tedarikci in tedarikciler)
                {
                    // Targets are written supplier by supplier into the same store area, so the
                    // difference step sees all suppliers together.
                    IdxHedefSayaci hedef = await IdxHedefleriYazAsync(magaza, tedarikci).ConfigureAwait(false);
                    foreach (string kod in hedef.OrnekKodlar)
                    {
                        if (ornekBizimKodlar.Count < 3)
                            ornekBizimKodlar.Add(kod);
                    }
                    IdxKLog(etiket + " " + magazaAdi + " / " + tedarikci + " → " + hedef.Okunan + " ürün okundu, İdefix'te ilanı olan " + hedef.IlaniOlan + " ürün/varyant."
                        + (hedef.KarOraniYok > 0 ? " Kâr oranı tanımlı olmayan ya da fiyatı 0 olan " + hedef.KarOraniYok + " ürünün stoğu 0 gidecek, fiyatı gönderilmeyecek (örnek: " + string.Join("; ", hedef.KarOraniYokOrnek) + ")." : ""));
                }

                // Differences are computed over every stored target and filtered by `tur`, so a
                // stock-only run counts and sends only stock differences.
                N11FarkOzeti ozet = IdxFarklariHesapla(magaza, tur);
                // Listings not ours = total read minus matched, floored at zero; e.g. 500 listings
                // with 420 matched logs 80 untouched.
                IdxKLog(etiket + " " + magazaAdi + " → bize ait " + ozet.Eslesen + " ilan, zaten güncel " + ozet.Guncel
                    + ", gönderilecek " + ozet.Farkli + " (stok farkı " + ozet.StokFarki + ", fiyat farkı " + ozet.FiyatFarki + ")"
                    + (ozet.Sifirlanacak > 0 ? ", stoğu sıfırlanacak " + ozet.Sifirlanacak : "")
                    + ". İdefix'te olup bizim listemizde olmayan " + Math.Max(0, ilanSayisi - ozet.Eslesen) + " ilana dokunulmadı.");
                // With zero matches, sample barcodes from both sides are logged so a code-format
                // mismatch can be spotted.
                if (ozet.Eslesen == 0)
                {
                    IdxKLog(etiket + " " + magazaAdi + " → İdefix'teki ilanların hiçbiri bizim ürünlerle eşleşmedi."
                        + " İdefix'teki örnek barkodlar: " + string.Join(", ", KarsilastirmaOrnekIlanKodlari(IdxKarsilastirmaDb, "idx_ilan", "barkod", magaza))
                        + " — bizim ürünlerden üretilen örnek kodlar: " + string.Join(", ", ornekBizimKodlar)
                        + ". Kodlar farklı biçimdeyse mağazanın kod değiştirme ayarını kontrol edin; aynıysa bu ilanlar başka bir kaynaktan açılmıştır.");
                }
                // Reported when one barcode comes from several of our products; the counts come
                // from `IdxFarklariHesapla`.
                if (ozet.CakismaCozulen > 0 || ozet.CakismaSifirlanan > 0)
                {
                    IdxKLog(etiket + " " + magazaAdi + " → aynı barkod bizde birden fazla üründen geliyor: " + ozet.CakismaCozulen
                        + " tanesinde stoğu fazla olan ürün seçildi" + (ozet.CakismaSifirlanan > 0 ? ", " + ozet.CakismaSifirlanan + " varyant barkodunda ilanın hangi ürüne ait olduğu anlaşılamadı; yanlış ürün satılmasın diye stok 0 gidecek" : "") + ".");
                }
                // Nothing differs, so no request is made; the finally block still frees the rows
                // and the lock.
                if (ozet.Farkli == 0)
                {
                    IdxKLog(etiket + " " + magazaAdi + " → her şey güncel; gönderim yapılmadı.");
                    return;
                }

                // Returns how many rows were actually sent, which may be fewer than `ozet.Farkli`;
                // both numbers are logged together.
                int gonderilen = await IdxFarklariGonderAsync(api, magazaId, magaza, magazaAdi, ozet.Farkli, etiket).ConfigureAwait(false);
                IdxKLog("[İDEFİX][BİTTİ] " + magazaAdi + " → " + gonderilen + " / " + ozet.Farkli + " farklı ürün İdefix'e gönderildi.");
            }
            catch (Exception ex)
            {
                // Errors are logged with sensitive parts masked and not rethrown, so a caller
                // looping over stores moves on to the next one.
                IdxKLog(etiket + "[HATA] " + magazaAdi + " → " + GunlukMaskesi.Maskele(ex.Message));
            }
            finally
            {
                // Listeyi diskte tutmaya gerek kalmadı; her işlemde yeniden okunacak.
                try { IdxKarsilastirmaBirak(magaza); } catch { }
                // Release comes after the row cleanup, whose errors are swallowed, so the
                // semaphore is always freed.
                kilit.Release();
            }
        }
        /// <summary>
        /// Keeps a single termin window: reused while alive, recreated once disposed, and restored
        /// from minimized before being brought forward.
        /// </summary>
        public void HbTerminFormunuAc()
        {
            if (_hbTerminFormu == null || _hbTerminFormu.IsDisposed)
                _hbTerminFormu = new Hb_termin_guncelle(this);

            _hbTerminFormu.Show();
            if (_hbTerminFormu.WindowState == FormWindowState.Minimized)
                _hbTerminFormu.WindowState = FormWindowState.Normal;
            _hbTerminFormu.BringToFront();
        }

        /// <summary>
        /// Bir mağazanın eşleştirilmiş tedarikçilerini okur — Mali Durum Sorgulama'daki
        /// gibi magaza_tedarikci_secimi tablosu tek kaynak.
        /// </summary>
        public async Task<List<string>> HbMagazaTedarikcileriAsync(string magazaAdi, string merchantId)
        {
            // Builds the store key as "[name, id]" with trimmed parts; it has to match the text
            // stored in `magaza_tedarikci_secimi` exactly, and null parts become empty.
            string magaza = "[" + (magazaAdi ?? "").Trim() + ", " + (merchantId ?? "").Trim() + "]";
            // SQL `DISTINCT` compares text case-sensitively by default in SQLite, so this
            // case-insensitive set merges names that differ only in letter case.
            var kume = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (var conn = new SQLiteConnection(HbOpencartBaglanti))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(
                    "SELECT DISTINCT tedarikci FROM magaza_tedarikci_secimi WHERE platform='Hepsiburada' AND magaza=@m;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    using (DbDataReader rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            string tedarikci = rdr["tedarikci"]?.ToString()?.Trim();
                            // Null or blank supplier cells are skipped.
                            if (!string.IsNullOrWhiteSpace(tedarikci)) kume.Add(tedarikci);
                        }
                    }
                }
            }

            var sonuc = kume.ToList();
            // Sorted with Turkish culture and ignoring case, so letters such as ı/İ and ş fall in
            // Turkish alphabetical order.
            sonuc.Sort(StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true));
            return sonuc;
        }

        /// <summary>
        /// Terminleri tekilleştirip parçalar halinde (ilk parti 100'lük deneme) Hepsiburada'nın
        /// shipping-info-uploads ucuna yollar. Her partinin sonucu beklenir; sonucu belli olmayan,
        /// termin süresi geçersiz sayılan ya da yarısı reddedilen partide gönderim durur.
        /// Reddedilenler Sonuç sütununda görünür.
        /// </summary>
        public async Task<HbTerminSonucu> HbTerminGonderAsync(string magazaAdi, string merchantId, string servisAnahtari,
            List<KeyValuePair<string, int>> liste, RichTextBox log, IProgress<string> ilerleme, CancellationToken iptal)
        {
            // An empty result is returned with no requests when no usable SKU remains.
            var cikti = new HbTerminSonucu();
            var tekil = new List<KeyValuePair<string, int>>();
            // Duplicates are found with the Hepsiburada SKU comparer; the first occurrence's
            // dispatch time wins, and blank SKUs are dropped.
            var gorulen = new HashSet<string>(HepsiburadaGrupKodu.SkuKarsilastirici);
            foreach (var oge in liste)
            {
                string sku = (oge.Key ?? "").Trim();
                if (sku.Length > 0 && gorulen.Add(sku))
                    tekil.Add(new KeyValuePair<string, int>(sku, oge.Value));
            }
            if (tekil.Count == 0)
                return cikti;

            // Basic credentials of "merchantId:key" encoded as Base64; this client is used for
            // polling results, while the upload itself goes through `HbYuklemeKapisi` with the raw
            // values.
            string kimlik = Convert.ToBase64String(Encoding.UTF8.GetBytes(merchantId.Trim() + ":" + servisAnahtari.Trim()));
            var utf8NoBom = new UTF8Encoding(false);
            string etiket = "[HB][TERMİN][" + magazaAdi + "] ";
            int denenen = 0;

            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", kimlik);
                http.DefaultRequestHeaders.Accept.Clear();
                http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                http.DefaultRequestHeaders.UserAgent.ParseAdd("pazarapi_dev");

                // Loops until every unique SKU has been attempted or a stop condition breaks out;
                // cancellation is checked before each batch.
                while (denenen < tekil.Count)
                {
                    iptal.ThrowIfCancellationRequested();
                    // The first batch is a fixed 100-item trial only when there are more than 100
                    // items; e.g. with 250 items the first batch is 100, then at most
                    // `HbPartiBoyutu` of the remaining 150.
                    bool denemePartisi = denenen == 0 && tekil.Count > 100;
                    int adet = denemePartisi ? 100 : Math.Min(HbPartiBoyutu, tekil.Count - denenen);
                    var parti = tekil.GetRange(denenen, adet);
                    var partiSkular = parti.ConvertAll(x => x.Key);
                    // The counter advances before sending, so SKUs in a failed batch count as
                    // attempted and are excluded from `Gonderilmeyen`.
                    denenen += adet;

                    // Body is a JSON array of objects with `hepsiburadaSku` and `dispatchTime`,
                    // encoded as UTF-8 without a byte-order mark.
                    string json = JsonConvert.SerializeObject(parti.ConvertAll<object>(x => new { hepsiburadaSku = x.Key, dispatchTime = x.Value }));
                    byte[] govde = utf8NoBom.GetBytes(json);

                    ilerleme?.Report("Gönderiliyor: " + denenen + " / " + tekil.Count);
                    EsitlemeLog(log, etiket + (denemePartisi ? "Deneme partisi: " : "") + adet + " ilan gönderiliyor (" + denenen + " / " + tekil.Count + ")...");

                    HbYuklemeKapisi.Cevap gonderim = await HbYuklemeKapisi.GonderAsync(merchantId, servisAnahtari, HbTerminUcu, govde,
                        m => EsitlemeLog(log, etiket + m), iptal).ConfigureAwait(false);

                    // A failed call or a missing upload id means the result can't be tracked, so
                    // every SKU in the batch is recorded as not sent and the loop stops.
                    if (!gonderim.Basarili || string.IsNullOrWhiteSpace(gonderim.UploadId))
                    {
                        // The message prefers the gateway's error text, then the HTTP status, then
                        // a generic phrase.
                        string hata = gonderim.Hata ?? (gonderim.Kod > 0 ? "HTTP " + gonderim.Kod : "bilinmeyen hata");
                        foreach (string sku in partiSkular)
                        {
                            cikti.Sonuclar.Add(new HbGonderimSonucu
                            {
                                Sku = sku,
                                Basarili = false,
                                Durum = "Gönderilemedi",
                                Mesaj = "İstek Hepsiburada'ya iletilemedi (" + hata + ").",
                                Uc = HbTerminUcu
                            });
                        }
                        cikti.Durduruldu = "İstek Hepsiburada'ya iletilemedi (" + hata + "). Arka arkaya hatalı istek göndermemek için gönderim durduruldu.";
                        EsitlemeLog(log, etiket + cikti.Durduruldu);
                        break;
                    }

                    EsitlemeLog(log, etiket + "İletildi. Takip numarası: " + gonderim.UploadId + " — sonucu sorgulanıyor...");
                    ilerleme?.Report("Sonuç bekleniyor (" + denenen + " / " + tekil.Count + ")");

                    // Waits for the upload's per-SKU outcome; SKUs still undecided come back with
                    // the status "Sonuç bekleniyor".
                    Dictionary<string, HbGonderimSonucu> sonuclar = await HbYuklemeSonucunuBekleAsync(http, magazaAdi, merchantId, HbTerminUcu,
                        gonderim.UploadId, partiSkular, log, iptal).ConfigureAwait(false);
                    cikti.Sonuclar.AddRange(sonuclar.Values);

                    int bekleyen = sonuclar.Values.Count(s => s.Durum == "Sonuç bekleniyor");
                    // Rejected means failed and not merely still pending, so pending SKUs are not
                    // counted twice.
                    int reddedilen = sonuclar.Values.Count(s => !s.Basarili && s.Durum != "Sonuç bekleniyor");
                    bool terminGecersiz = sonuclar.Values.Any(s => !s.Basarili &&
                        (s.Mesaj ?? "").IndexOf("Kargoya veriliş süresi geçersiz", StringComparison.OrdinalIgnoreCase) >= 0);

                    // Stop reasons are checked in priority order: pending results, then an invalid
                    // dispatch time, then half or more of the batch rejected; e.g. 50 of 100
                    // rejected stops, 49 does not.
                    if (bekleyen > 0)
                        cikti.Durduruldu = "Hepsiburada " + gonderim.UploadId + " numaralı gönderimi zamanında sonuçlandırmadı. Sonucu belli olmadan yeni istek gönderilmedi; birkaç dakika sonra ürünleri yeniden listeleyip gönderin, güncellenmiş olanlar atlanır.";
                    else if (terminGecersiz)
                        cikti.Durduruldu = "Hepsiburada termin süresini geçersiz saydı. Gönderim durduruldu.";
                    else if (reddedilen > 0 && reddedilen * 2 >= parti.Count)
                        cikti.Durduruldu = "Gönderilen " + parti.Count + " ilanın " + reddedilen + " tanesi reddedildi. Arka arkaya hatalı istek göndermemek için gönderim durduruldu; sebepler Sonuç sütununda.";

                    if (cikti.Durduruldu != null)
                    {
                        EsitlemeLog(log, etiket + cikti.Durduruldu);
                        break;
                    }
                }
            }

            // Only SKUs never placed in a batch count here; e.g. 1000 items stopped after the
            // 100-item trial leaves 900.
            cikti.Gonderilmeyen = tekil.Count - denenen;
            if (cikti.Gonderilmeyen > 0)
                EsitlemeLog(log, etiket + cikti.Gonderilmeyen + " ilan gönderilmedi.");
            return cikti;
        }

        /// <summary>
        /// Herhangi bir mağazada Hepsiburada satışa kapat / sil işleminin sürüp sürmediğini bildirir.
        /// </summary>
        private static bool HbKapatSilSuruyor()
        {
            return HbIlanIslem.HerhangiSuruyor();
        }

        /// <summary>
        /// Seçilen tedarikçiye ait Hepsiburada ilanlarını bulur ve onay alır; satıştakileri önce satışa
        /// kapatır, ardından hepsini siler ve bir rapor yazar.
        /// </summary>
        private async Task HbSatisKapatSilAsync(string merchantId, string servisAnahtari,
            string magazaAdi, string tedarikci)
        {
            // Nulls become empty strings and whitespace is trimmed before validation and logging.
            merchantId = (merchantId ?? "").Trim();
            servisAnahtari = (servisAnahtari ?? "").Trim();
            magazaAdi = (magazaAdi ?? "").Trim();
            tedarikci = (tedarikci ?? "").Trim();

            // The merchant id must parse as a GUID, otherwise no request is sent.
            if (merchantId.Length == 0 || servisAnahtari.Length == 0 ||
                !Guid.TryParse(merchantId, out _))
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "❌ Satışa Kapat / Sil: mağaza ID'si ya da servis anahtarı geçersiz; Hepsiburada'ya istek gönderilmedi.\r\n");
                return;
            }
            // Returns false when this store already has a close/delete job running; `MagazaBitir`
            // in the finally block is reached only after a successful start.
            if (!HbIlanIslem.MagazaBaslat(merchantId))
            {
                MessageBox.Show(this, magazaAdi + " için bir Hepsiburada silme işlemi zaten sürüyor (bu menüden ya da Mağaza Sıfırlama'dan). Bitmesini bekleyin.",
                    "Satışa Kapat / Sil", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The menu item is disabled and its text suffixed for the duration; the finally block
            // restores both.
            string menuMetni = satışaKapatSilToolStripMenuItem.Text;
            satışaKapatSilToolStripMenuItem.Enabled = false;
            satışaKapatSilToolStripMenuItem.Text = menuMetni + " (işlem sürüyor...)";
            try
            {
                HbKapatSilLog("");
                HbKapatSilLog("=== [HB SATIŞA KAPAT / SİL] " + magazaAdi + " / " + tedarikci + " ===");

                // Preparation runs off the UI thread and yields either an error message or a
                // candidate list.
                HbKapatSilPlan plan = await Task.Run(() =>
                    HbKapatSilHazirlaAsync(merchantId, servisAnahtari, magazaAdi, tedarikci));
                if (plan.Hata != null)
                {
                    HbKapatSilLog("[HB][KAPAT-SİL] " + plan.Hata);
                    MessageBox.Show(this, plan.Hata, "Satışa Kapat / Sil", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var tr = CultureInfo.GetCultureInfo("tr-TR");
                if (plan.Adaylar.Count == 0)
                {
                    string temizlik =
                        "Hepsiburada'daki " + plan.EnvanterIlan.ToString("N0", tr) + " ilanın hiçbiri " +
                        tedarikci + " tedarikçisinin ürünleriyle eşleşmedi. Silinecek ilan yok.";
                    HbKapatSilLog("[HB][KAPAT-SİL] " + temizlik);
                    MessageBox.Show(this, temizlik, "Satışa Kapat / Sil", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // HB SKU'su olmayan adaylar süre tahminine girmez.
                var silinecekler = plan.Adaylar.Where(a => !string.IsNullOrWhiteSpace(a.HbSku)).ToList();
                int satistakiSayisi = silinecekler.Count(a => a.Satista);
                // Estimate is one minute per 1000 operations, rounded up, plus 4; e.g. 300 on sale
                // and 1200 to delete gives ceil(1500/1000)=2, so 6 minutes.
                int tahminiDakika = (int)Math.Ceiling((satistakiSayisi + silinecekler.Count) / 1000.0) + 1 + 3;
                string soru =
                    "Mağaza: " + magazaAdi + "\r\nTedarikçi: " + tedarikci + "\r\n\r\n" +
                    "Hepsiburada'da bu tedarikçiye ait " + plan.Adaylar.Count.ToString("N0", tr) + " ilan bulundu:\r\n" +
                    "   • varyantsız ürün: " + plan.Adaylar.Count(a => a.Tur == HbKapatSilTur.Varyantsiz).ToString("N0", tr) + "\r\n" +
                    "   • varyant: " + plan.Adaylar.Count(a => a.Tur == HbKapatSilTur.Varyant).ToString("N0", tr) + "\r\n" +
                    "   • varyantlı ürünün ana kodu: " + plan.Adaylar.Count(a => a.Tur == HbKapatSilTur.AnaKod).ToString("N0", tr) + "\r\n\r\n" +
                    satistakiSayisi.ToString("N0", tr) + " tanesi satışta; önce satışa kapatılacak.\r\n" +
                    "Ardından HEPSİ SİLİNECEK. Bu işlem geri alınamaz.\r\n\r\n" +
                    "Tahmini süre: yaklaşık " + tahminiDakika + " dakika. Bu sürede PazarApi'yi kapatmayın.\r\n\r\n" +
                    "Devam edilsin mi?";
                // "No" is the default button, so pressing Enter does not confirm the irreversible
                // delete.
                if (MessageBox.Show(this, soru, "Satışa Kapat / Sil", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    HbKapatSilLog("[HB][KAPAT-SİL] İptal edildi; Hepsiburada'ya kapatma/silme isteği gönderilmedi.");
                    return;
                }

                // Execution marks each candidate's `Silindi` flag on the plan; the report then
                // reads the plan and returns a file path, or null if it couldn't be written.
                HbKapatSilDurum durum = await Task.Run(() =>
                    HbKapatSilCalistirAsync(plan));
                string rapor = await Task.Run(() => HbKapatSilRaporYaz(plan, durum));

                int silinen = plan.Adaylar.Count(a => a.Silindi);
                HbKapatSilLog("[HB][KAPAT-SİL] Bitti: " + silinen + " / " + plan.Adaylar.Count + " ilan silindi" +
                    (rapor != null ? ". Rapor: " + rapor : ". Rapor yazılamadı."));

                if (rapor != null)
                {
                    // Opens the report with the system's default handler for its file type; a
                    // failure here only logs.
                    try { Process.Start(rapor); }
                    catch (Exception ex) { HbKapatSilLog("[HB][KAPAT-SİL] Rapor açılamadı: " + ex.Message); }
                }
            }
            catch (Exception ex)
            {
                HbKapatSilLog("❗ [HB][KAPAT-SİL] Beklenmeyen hata: " + ex.Message);
            }
            finally
            {
                // Frees the per-store guard so a later close/delete or store reset can start.
                HbIlanIslem.MagazaBitir(merchantId);
                satışaKapatSilToolStripMenuItem.Text = menuMetni;
                satışaKapatSilToolStripMenuItem.Enabled = true;
            }
        }
    }
}
