/*
 * Syncs a single product's stock and price with Hepsiburada, builds İdefix store and supplier menu
 * items, keeps a disk-space status row at the bottom of the form, and opens the Trendyol
 * customer-questions form as a single instance. The Hepsiburada sync runs in two passes. The first
 * pass compares the locally computed target values with live marketplace values, or with the last
 * stored inventory when the live read fails, and queues only the values that differ. The second
 * pass turns the per-SKU send results into one status per row. The disk row is refreshed by a
 * one-minute timer, by clicking it and once when the form is first shown, and a shared busy flag
 * keeps those refreshes from running together. Drive measurement runs on the thread pool, while
 * all label and tooltip updates happen back on the UI thread.
 */
using Google.Apis.Auth.OAuth2;
using Microsoft.Web.WebView2.Core;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using FuzzySharp;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;
using OfficeOpenXml;
using OfficeOpenXml.Table;
using System.Threading.Tasks;
using System.Net.Http.Headers;
namespace Opencart_Pazaryeri_Entegrasyonu {
    public partial class Ana_form : Form {

        /// <summary>
        /// Hepsiburada'da tek bir ürünün stok/fiyatını okuyup (seçime göre) bizdeki hesaba göre günceller.
        /// Gönderimden sonra Hepsiburada'nın sonucu beklenir:
        /// onaylanır → GÜNCELLENDİ; reddedilir → REDDEDİLDİ (+sebep); cevap gelmezse → SONUÇ BEKLENİYOR.
        /// </summary>
        public async Task<SfSonuc> TekUrunHepsiburadaStokFiyatAsync(
                    string magazaAdi, string merchantId, string servisAnahtari, string tedarikci,
                    string urunKodu, bool stok, bool fiyat,
                    RichTextBox log, IProgress<string> ilerleme, CancellationToken ct)
                {
                    // The result carries either Hata on an early exit, with no rows, or one row
                    // per target SKU in Satirlar.
                    var sonuc = new SfSonuc();
                    // Store key in the form "[name, id]", built from trimmed values with null
                    // treated as empty. For example, "Shop" and " 123 " give "[Shop, 123]". It is
                    // used only to look up the stored inventory when the live read fails.
                    string magaza = "[" + (magazaAdi ?? "").Trim() + ", " + (merchantId ?? "").Trim() + "]";

                    // If the supplier is not linked to this store, the method returns before any
                    // database or network work, so there are no rows and only Hata is set.
                    if (!await MagazaTedarikciBagi.EkliMiAsync("Hepsiburada", magazaAdi, merchantId, tedarikci).ConfigureAwait(false))
                    {
                        sonuc.Hata = "'" + tedarikci + "' bu mağazanın çalışılacak tedarikçileri arasında yok; stok/fiyat gönderilmez.";
                        return sonuc;
                    }

                    ilerleme?.Report("Bizdeki stok ve fiyat hesaplanıyor...");
                    var tumu = new List<HbBizimUrun>();
                    // The product list is gathered into tumu, which is passed in for the callee to
                    // fill; the method's return value is not used here.
                    await HbMagazaUrunHaritasiAsync(magazaAdi, merchantId, tedarikci,
                        null, null, ct, null, tumu, urunKodu).ConfigureAwait(false);

                    // Blank SKUs are dropped, and entries whose trimmed SKU matches under the
                    // shared comparer are merged, keeping the first. For example, "ABC" and "ABC "
                    // become a single target, so the same listing is never queued twice.
                    List<HbBizimUrun> hedefler = tumu
                        .Where(b => !string.IsNullOrWhiteSpace(b.Sku))
                        .GroupBy(b => b.Sku.Trim(), HepsiburadaGrupKodu.SkuKarsilastirici)
                        .Select(g => g.First())
                        .ToList();

                    // An empty list after filtering ends the method with an error and no rows.
                    if (hedefler.Count == 0)
                    {
                        sonuc.Hata = "Ürün yerel veritabanında bulunamadı ya da gönderilecek kodu yok.";
                        return sonuc;
                    }

                    ilerleme?.Report("Hepsiburada'daki stok ve fiyat okunuyor...");
                    var skular = hedefler.Select(b => b.Sku.Trim()).ToList();
                    // All SKUs are read in one call. A null result means the read failed. A
                    // non-null dictionary that lacks a SKU means Hepsiburada has no listing under
                    // that code.
                    var canli = await HbSkuDegerleriniOkuAsync(merchantId, servisAnahtari, skular, ct).ConfigureAwait(false);
                    bool canliOkundu = canli != null; // null = okunamadı, son envanter çekimine düşülür
                    if (!canliOkundu)
                    {
                        EsitlemeLog(log, "[HB][Tek Ürün] Hepsiburada'dan anlık okunamadı; son envanter çekimindeki değerler gösteriliyor.");
                    }

                    var stokListesi = new List<KeyValuePair<string, int>>();
                    var fiyatListesi = new List<KeyValuePair<string, decimal>>();
                    var satirlarBySku = new Dictionary<string, SfSatir>(HepsiburadaGrupKodu.SkuKarsilastirici);

                    foreach (HbBizimUrun b in hedefler)
                    {
                        string sku = b.Sku.Trim();
                        // BizNot uses the product's own note when there is one. Otherwise it uses
                        // the explanation for a missing target price, and it is empty when a
                        // target price exists.
                        var satir = new SfSatir
                        {
                            Kod = sku,
                            Varyant = b.Varyant,
                            BizStok = b.HedefStok,
                            BizFiyat = b.HedefFiyat,
                            BizNot = !string.IsNullOrEmpty(b.Not)
                                ? b.Not
                                : b.HedefFiyat == null ? "Kâr oranı yok, fiyat 0 ya da kara listede; stok 0 gönderilir, fiyat gönderilmez." : ""
                        };
                        satirlarBySku[sku] = satir;
                        sonuc.Satirlar.Add(satir);

                        // The marketplace record comes from the live dictionary or, as a fallback,
                        // from the stored inventory. In the fallback case PyKaynak is set here, so
                        // the later default source text does not overwrite it.
                        HepsiburadaEsitlemeDb.EnvanterSatiri sonuc_ = null;
                        if (canliOkundu) canli.TryGetValue(sku, out sonuc_);
                        else
                        {
                            sonuc_ = HepsiburadaEsitlemeDb.EnvanterOku(magaza, sku);
                            if (sonuc_ != null) satir.PyKaynak = "son envanter çekimi";
                        }

                        // With no record at all, the row is marked not sent. The message tells
                        // apart "read succeeded but no listing exists" from "no source could be
                        // read".
                        if (sonuc_ == null)
                        {
                            satir.Sonuc = SfGonderilmedi;
                            satir.Mesaj = canliOkundu
                                ? "Hepsiburada'da bu kodla listing yok (ürün hiç açılmamış ya da onay sürecinde); yalnız bizden giden listinge stok/fiyat gönderilir."
                                : "Hepsiburada'dan okunamadı ve son envanter çekiminde de yok; gönderilmedi.";
                            continue;
                        }

                        satir.PyBulundu = true;
                        if (satir.PyKaynak == null) satir.PyKaynak = "Hepsiburada (şimdi okundu)";
                        satir.PyStok = sonuc_.Stok;
                        satir.PyFiyat = sonuc_.SatisFiyati;
                        satir.PyListe = sonuc_.ListeFiyati;
                        // Flags are joined with commas. PyDurum is an empty string for a listing
                        // that is on sale and is not locked, frozen or suspended.
                        var r = new List<string>();
                        if (sonuc_.Kilitli) r.Add("kilitli");
                        if (sonuc_.Dondurulmus) r.Add("dondurulmuş");
                        if (sonuc_.Askida) r.Add("askıda");
                        if (!sonuc_.Satista) r.Add("satışta değil");
                        satir.PyDurum = string.Join(", ", r);

                        // A null marketplace stock always counts as different, so the target stock
                        // is sent even when it is 0.
                        bool stokFarkli = sonuc_.Stok == null || sonuc_.Stok.GetValueOrDefault() != b.HedefStok;
                        // 0 olması gereken stokta ve hesaplanamayan fiyatta fiyat gönderilmez.
                        bool fiyatBekleniyor = b.HedefStok > 0 && b.HedefFiyat != null && b.HedefFiyat.Value > 0m;
                        // Prices are compared after rounding both to 2 decimals. For example,
                        // 149.904 and 149.90 both become 149.90 and count as equal, so no price is
                        // sent.
                        bool fiyatFarkli = fiyatBekleniyor && (sonuc_.SatisFiyati == null
                            || Math.Round(sonuc_.SatisFiyati.Value, 2) != Math.Round(b.HedefFiyat.Value, 2));

                        // A value is queued only when the caller asked for that kind of update and
                        // it differs. The StokGidecek and FiyatGidecek flags decide which rows the
                        // second pass examines.
                        if (stok && stokFarkli) { stokListesi.Add(new KeyValuePair<string, int>(sku, b.HedefStok)); satir.StokGidecek = true; }
                        if (fiyat && fiyatFarkli) { fiyatListesi.Add(new KeyValuePair<string, decimal>(sku, b.HedefFiyat.Value)); satir.FiyatGidecek = true; }

                        // When nothing is queued, the row is "not sent" only if price alone was
                        // requested and no price was expected. Every other case counts as already
                        // current.
                        if (!satir.StokGidecek && !satir.FiyatGidecek)
                        {
                            satir.Sonuc = (fiyat && !fiyatBekleniyor && !stok)
                                ? SfGonderilmedi
                                : SfZatenGuncel;
                            // The reason depends on the target stock. Stock 0 gives the zero-stock
                            // text, and any other stock gives "price could not be computed"; a
                            // non-empty BizNot is appended.
                            satir.Mesaj = (fiyat && !fiyatBekleniyor && !stok)
                                ? (b.HedefStok == 0
                                    ? "Stoğu 0 gidecek ürüne fiyat gönderilmez."
                                    : "Fiyat hesaplanamadı.") + (string.IsNullOrEmpty(satir.BizNot) ? "" : " " + satir.BizNot)
                                : "Hepsiburada'daki değer bizimkiyle aynı; gönderim gerekmedi.";
                            continue;
                        }
                        // Rows that have something to send start as pending. The second pass
                        // overwrites both status and message.
                        satir.Sonuc = SfBekleniyor;
                        satir.Mesaj = "Hepsiburada'ya iletiliyor...";
                    }

                    // These result maps use the same SKU comparer as the deduplication, so lookups
                    // by satir.Kod match the SKUs that were queued.
                    var stokSonuc = new Dictionary<string, HbGonderimSonucu>(HepsiburadaGrupKodu.SkuKarsilastirici);
                    var fiyatSonuc = new Dictionary<string, HbGonderimSonucu>(HepsiburadaGrupKodu.SkuKarsilastirici);

                    // Stock and price go out in separate calls, stock first and price after it,
                    // and each call is skipped when its list is empty.
                    if (stokListesi.Count > 0)
                    {
                        ilerleme?.Report("Stok Hepsiburada'ya gönderiliyor ve sonucu bekleniyor...");
                        // Results with a blank Sku are ignored, and a later result for the same
                        // SKU replaces an earlier one.
                        foreach (var r in await HbStokGonderAsync(magazaAdi, merchantId, servisAnahtari, stokListesi, log, ilerleme, ct, true).ConfigureAwait(false))
                            if (!string.IsNullOrWhiteSpace(r.Sku)) stokSonuc[r.Sku] = r;
                    }
                    if (fiyatListesi.Count > 0)
                    {
                        ilerleme?.Report("Fiyat Hepsiburada'ya gönderiliyor ve sonucu bekleniyor...");
                        foreach (var r in await HbFiyatGonderAsync(magazaAdi, merchantId, servisAnahtari, fiyatListesi, log, ilerleme, ct, true).ConfigureAwait(false))
                            if (!string.IsNullOrWhiteSpace(r.Sku)) fiyatSonuc[r.Sku] = r;
                    }

                    // Rows that were not queued keep the status set in the first pass.
                    foreach (SfSatir satir in sonuc.Satirlar)
                    {
                        if (!satir.StokGidecek && !satir.FiyatGidecek) continue;

                        List<string> parcalar = new List<string>();
                        bool reddedilen = false, beklenen = false;
                        if (satir.StokGidecek)
                        {
                            HbGonderimSonucu s;
                            // For each sent part: Basarili means updated; a Durum of exactly
                            // "Sonuç bekleniyor" means pending; any other Durum is a rejection,
                            // with Mesaj appended when present; and a missing result counts as
                            // pending.
                            if (stokSonuc.TryGetValue(satir.Kod, out s))
                            {
                                if (s.Basarili) { parcalar.Add("stok güncellendi"); }
                                else if (s.Durum == "Sonuç bekleniyor") { beklenen = true; parcalar.Add("stok: sonuç bekleniyor"); }
                                else { reddedilen = true; parcalar.Add("stok: " + s.Durum + (string.IsNullOrWhiteSpace(s.Mesaj) ? "" : " — " + s.Mesaj)); }
                            }
                            else { beklenen = true; parcalar.Add("stok: sonuç gelmedi"); }
                        }
                        if (satir.FiyatGidecek)
                        {
                            HbGonderimSonucu f;
                            if (fiyatSonuc.TryGetValue(satir.Kod, out f))
                            {
                                if (f.Basarili)
                                {
                                    parcalar.Add("fiyat güncellendi");
                                }
                                else if (f.Durum == "Sonuç bekleniyor")
                                {
                                    beklenen = true;
                                    parcalar.Add("fiyat: sonuç bekleniyor");
                                }
                                else
                                {
                                    reddedilen = true;
                                    parcalar.Add("fiyat: " + f.Durum + (string.IsNullOrWhiteSpace(f.Mesaj) ? "" : " — " + f.Mesaj));
                                }
                            }
                            else { beklenen = true; parcalar.Add("fiyat: sonuç gelmedi"); }
                        }
                        // A rejection outranks pending, and pending outranks updated. For example,
                        // if stock is updated and price is rejected, the row becomes Reddedildi
                        // with the message "stok güncellendi; fiyat: …".
                        satir.Sonuc = reddedilen ? SfReddedildi : beklenen ? SfBekleniyor : SfGuncellendi;
                        satir.Mesaj = string.Join("; ", parcalar);
                    }
                    return sonuc;
                }

        #region MAğaza GÜNCELLE İDEFİX

        /// <summary>
        /// Builds one menu item per store, each holding one child item per supplier. A failed fetch
        /// returns an empty list without showing an error.
        /// </summary>
        private async Task<List<ToolStripMenuItem>> LoadIdefixMagazalarAndTedarikcilerAsync()
        {
            var itemsToAdd = new List<ToolStripMenuItem>();
            string url = "https://www.magaza-paneli.example/opencart_pazaryeri_entegrasyonu/idefix/idefix_aboneligi_bitmemis_magazalar.php";
    string token = GlobalSettings.Token;
    JArray magazaList = null;
    try { magazaList = await FetchMagazalarAsync(url, token); }
    catch { return itemsToAdd; }

            // A null or empty store list gives an empty menu list.
            if (magazaList == null || magazaList.Count == 0) return itemsToAdd;

            foreach (var magaza in magazaList)
            {
                string magazaAdi = magaza["magaza_adi"]?.ToString();
                string magazaId = magaza["magaza_id"]?.ToString();
                string apiKey = magaza["api_key"]?.ToString();
                string apiSecretKey = magaza["api_secret_key"]?.ToString();

                // The formatted store name is the key used to ask for that store's supplier list.
                string formatliMagaza = FormatMagazaForDb(magazaAdi, magazaId);

                var magazaItem = new ToolStripMenuItem($"Mağaza: {magazaAdi} (ID={magazaId})");

                string tedarikcilerRaw = await GetTedarikcilerListAsync(formatliMagaza);
                // The supplier list is plain text. Only lines that start with three spaces, a dash
                // and a space count as suppliers, and Substring(5) removes that prefix. For
                // example, "   - Depo A\r" becomes "Depo A", because Trim also drops the carriage
                // return of CRLF text.
                var lines = tedarikcilerRaw.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                bool eklendi = false;
                foreach (var line in lines)
                {
                    if (line.StartsWith("   - "))
                    {
                        eklendi = true;
                        string tedarikciAdi = line.Substring(5).Trim();

                        var t = new ToolStripMenuItem($"Tedarikçi: {tedarikciAdi}");
                        // The click handler receives these values only through this Tag.
                        t.Tag = new { Platform = "İdefix", MagazaAdi = magazaAdi, MagazaId = magazaId, Tedarikci = tedarikciAdi, ApiKey = apiKey, ApiSecretKey = apiSecretKey };
                        t.Click += IdefixTedarikciItem_Click;

                        magazaItem.DropDownItems.Add(t);
                    }
                }

                // Stores without any supplier line get a placeholder child that has no click
                // handler.
                if (!eklendi)
                {
                    var noTedarikciItem = new ToolStripMenuItem("(Herhangi bir tedarikçi kaydı yok)");
                    magazaItem.DropDownItems.Add(noTedarikciItem);
                }

                itemsToAdd.Add(magazaItem);
            }
            return itemsToAdd;
        }


        /// <summary>
        /// Same store and supplier walk as the menu builder above, but each supplier item gets two
        /// child items, one for manual stock and one for manual price, instead of its own click
        /// handler.
        /// </summary>
        private async Task<List<ToolStripMenuItem>> LoadIdefixMagazalarAndTedarikciler_ManualUpdateAsync()
        {
            var itemsToAdd = new List<ToolStripMenuItem>();
            string url = "https://www.magaza-paneli.example/opencart_pazaryeri_entegrasyonu/idefix/idefix_aboneligi_bitmemis_magazalar.php";
    string token = GlobalSettings.Token;
    JArray magazaList = null;
    try { magazaList = await FetchMagazalarAsync(url, token); }
    catch { return itemsToAdd; }

            if (magazaList == null || magazaList.Count == 0) return itemsToAdd;

            foreach (var magaza in magazaList)
            {
                string magazaAdi = magaza["magaza_adi"]?.ToString();
                string magazaId = magaza["magaza_id"]?.ToString();
                string apiKey = magaza["api_key"]?.ToString();
                string apiSecretKey = magaza["api_secret_key"]?.ToString();

                string formatliMagaza = FormatMagazaForDb(magazaAdi, magazaId);

                var magazaItem = new ToolStripMenuItem($"Mağaza: {magazaAdi} (ID={magazaId})");

                string tedarikcilerRaw = await GetTedarikcilerListAsync(formatliMagaza);
                var lines = tedarikcilerRaw.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                bool eklendi = false;
                foreach (var line in lines)
                {
                    if (line.StartsWith("   - "))
                    {
                        eklendi = true;
                        string tedarikciAdi = line.Substring(5).Trim();

                        var t = new ToolStripMenuItem($"Tedarikçi: {tedarikciAdi}");
                        // Both manual items share this one object as their Tag.
                        var tedarikciTag = new { Platform = "İdefix", MagazaAdi = magazaAdi, MagazaId = magazaId, Tedarikci = tedarikciAdi, ApiKey = apiKey, ApiSecretKey = apiSecretKey };
                        var manualStok = new ToolStripMenuItem("Stok Güncelle (Manuel)");
                        manualStok.Tag = tedarikciTag;
                        manualStok.Click += IdefixManuelStok_Click;
                        var manualFiyat = new ToolStripMenuItem("Fiyat Güncelle (Manuel)");
                        manualFiyat.Tag = tedarikciTag;
                        manualFiyat.Click += IdefixManuelFiyat_Click;
                        t.DropDownItems.Add(manualStok);
                        t.DropDownItems.Add(manualFiyat);
                        magazaItem.DropDownItems.Add(t);
                    }
                }

                if (!eklendi)
                {
                    var noTedarikciItem = new ToolStripMenuItem("(Herhangi bir tedarikçi kaydı yok)");
                    magazaItem.DropDownItems.Add(noTedarikciItem);
                }

                itemsToAdd.Add(magazaItem);
            }
            return itemsToAdd;
        }
        #endregion

        #region Diskdurumu
        /// <summary>
        /// Ana formun altına her zaman görünen disk durumu satırı: programın kurulu olduğu
        /// diskin ve XML'lerin indiği geçici klasörün boş alanı + kritik yer uyarısı (ipucu).
        /// </summary>
        private void DiskDurumunuKur()
        {
            try
            {
                // Without the panel nothing is created; _lblDiskDurumu then stays null, so every
                // refresh returns at once.
                if (tableLayoutPanel2 == null) return;

                _lblDiskDurumu = new Label
                {
                    AutoSize = false,
                    AutoEllipsis = true,
                    Dock = DockStyle.Fill,
                    Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular),
                    ForeColor = Color.DimGray,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Text = "Disk durumu okunuyor...",
                    Cursor = Cursors.Hand,
                    Margin = new Padding(3, 0, 3, 0)
                };
                _lblDiskDurumu.Click += async (s, e) =>
                {
                    await DiskDurumunuYenileAsync().ConfigureAwait(true);
                }; // Elle tıklanınca da yenilensin

                // The tooltip appears after 300 ms and stays for up to 30 seconds.
                _diskIpucu = new ToolTip
                {
                    AutoPopDelay = 30000,
                    InitialDelay = 300,
                    ReshowDelay = 100
                };

                // The disk label goes into column 0, row 2, which has a fixed height of 22 pixels.
                tableLayoutPanel2.RowCount = 3;
                tableLayoutPanel2.RowStyles.Add(
                    new RowStyle(SizeType.Absolute, 22F));
                tableLayoutPanel2.Controls.Add(_lblDiskDurumu, 0, 2);

                // Ana satır hücresinde de sola yaslı dursun, disk satırı hizasına geçsin.
                try
                {
                    if (label9 != null)
                    {
                        label9.AutoSize = false;
                        label9.AutoEllipsis = true;
                        label9.Dock = DockStyle.Fill;
                        label9.TextAlign = ContentAlignment.MiddleLeft;
                    }
                }
                catch { }

                // 60 * 1000 ms is one minute. A Windows Forms timer raises Tick on the UI thread.
                _diskZamanlayici = new System.Windows.Forms.Timer { Interval = 60 * 1000 };
                _diskZamanlayici.Tick += async (s, e) =>
                {
                    await DiskDurumunuYenileAsync().ConfigureAwait(true);
                };
                _diskZamanlayici.Start();

                // Form gösterilince ilk değer
                Shown += async (s, e) =>
                {
                    // Until the form is first shown, the label keeps its "reading" placeholder
                    // text.
                    await DiskDurumunuYenileAsync().ConfigureAwait(true);
                };
            }
            catch
            {
                // Disk göstergesi yüzünden ana form kurulamasın
            }
        }

        /// <summary>
        /// Disk boş alanını okuyup disk satırını ve ipucunu günceller.
        /// </summary>
        private async Task DiskDurumunuYenileAsync()
        {
            // Re-entry guard: the timer, a click and Shown can all request a refresh. Since they
            // all run on the UI thread, the check and the set here cannot interleave, and an
            // overlapping call simply returns.
            if (_lblDiskDurumu == null || _diskYenilemeSuruyor) return;
            _diskYenilemeSuruyor = true;
            try
            {
                // Both paths are read on the UI thread before the measurement moves to the thread
                // pool.
                string programYolu = Application.StartupPath;
                string gecici = Path.GetTempPath();

                // DiskOlc runs on the thread pool. ConfigureAwait(true) resumes on the UI thread,
                // which the control updates below require.
                DiskOlcum olcum = await Task.Run(() => DiskOlc(programYolu, gecici)).ConfigureAwait(true);

                // The form may have been closed while the measurement was running.
                if (_lblDiskDurumu == null || _lblDiskDurumu.IsDisposed) return;
                _lblDiskDurumu.Text = olcum.Satir;
                _lblDiskDurumu.ForeColor = olcum.Renk;
                // A new Font is created on every refresh; it is bold only below the critical
                // threshold.
                _lblDiskDurumu.Font = new Font("Microsoft Sans Serif", 8.25F,
                    olcum.EnAzBosBayt < KritikBayt ? FontStyle.Bold : FontStyle.Regular);
                if (_diskIpucu != null) _diskIpucu.SetToolTip(_lblDiskDurumu, olcum.Ipucu);
            }
            catch (Exception ex)
            {
                // On failure the label shows fallback text and the tooltip shows the exception
                // message. Any error during that update is ignored as well.
                try
                {
                    if (_lblDiskDurumu != null && !_lblDiskDurumu.IsDisposed)
                    {
                        _lblDiskDurumu.Text = "Disk durumu okunamadı.";
                        _lblDiskDurumu.ForeColor = Color.DimGray;
                        if (_diskIpucu != null) _diskIpucu.SetToolTip(_lblDiskDurumu, ex.Message);
                    }
                }
                catch { }
            }
            finally
            {
                // The flag is also cleared on the early return after measuring, so later refreshes
                // are not blocked.
                _diskYenilemeSuruyor = false;
            }
        }

        /// <summary>
        /// Builds the status line, colour and tooltip. It shows one drive when the program and temp
        /// folder share a drive or the temp drive is unknown, and both drives otherwise.
        /// EnAzBosBayt is the smaller free space of the drives shown.
        /// </summary>
        private static DiskOlcum DiskOlc(string programYolu, string geciciYolu)
        {
            // long.MaxValue acts as a "nothing measured yet" marker, so Math.Min and the later
            // check work without a separate flag.
            var sonuc = new DiskOlcum { Renk = Color.DimGray, EnAzBosBayt = long.MaxValue };

            DriveInfo programDisk = DiskBul(programYolu);
            DriveInfo geciciDisk = DiskBul(geciciYolu);

            // Drives are treated as the same when their root names match, ignoring case.
            bool ayniDisk = programDisk != null && geciciDisk != null
                && string.Equals(programDisk.Name, geciciDisk.Name, StringComparison.OrdinalIgnoreCase);

            string satir;
            // When the program drive is unknown, no sizes are shown, even if the temp drive is
            // known, and the warning colours below are skipped.
            if (programDisk == null)
            {
                satir = "Disk durumu okunamadı.";
            }
            else if (ayniDisk || geciciDisk == null)
            {
                satir = $"Disk {DiskAdi(programDisk)} — {BoyutYaz(programDisk.AvailableFreeSpace)} boş / {BoyutYaz(programDisk.TotalSize)} (%{DoluYuzde(programDisk)} dolu)";
                sonuc.EnAzBosBayt = programDisk.AvailableFreeSpace;
            }
            else
            {
                satir = $"Disk {DiskAdi(programDisk)} — {BoyutYaz(programDisk.AvailableFreeSpace)} boş" +
                        $"   |   XML klasörü {DiskAdi(geciciDisk)} — {BoyutYaz(geciciDisk.AvailableFreeSpace)} boş";
                // Example: 50 GB free on the program drive and 2 GB on the temp drive give
                // EnAzBosBayt = 2 GB, so the warning depends on the fuller drive.
                sonuc.EnAzBosBayt = Math.Min(programDisk.AvailableFreeSpace, geciciDisk.AvailableFreeSpace);
            }
            // The marker can only remain when the program drive was not found.
            if (sonuc.EnAzBosBayt == long.MaxValue) sonuc.EnAzBosBayt = 0; // hiç disk okunamadı

            // The critical threshold is checked before the warning threshold, so only one of the
            // two messages is ever added.
            if (programDisk != null)
            {
                if (sonuc.EnAzBosBayt < KritikBayt)
                {
                    sonuc.Renk = Color.Firebrick;
                    satir = "DİSK DOLDU! " + satir + "  →  XML indirme ve güncellemeler başarısız olur, yer açın.";
                }
                else if (sonuc.EnAzBosBayt < UyariBayt)
                {
                    sonuc.Renk = Color.DarkOrange;
                    satir += "  →  yer azalıyor, büyük XML indirmelerinde sorun çıkabilir.";
                }
            }

            sonuc.Satir = satir;
            sonuc.Ipucu = IpucuYaz(geciciYolu, programDisk, geciciDisk);
            return sonuc;
        }

        private static string IpucuYaz(string geciciYolu, DriveInfo programDisk, DriveInfo geciciDisk)
        {
            var sb = new System.Text.StringBuilder();

            bool ayniDisk = programDisk != null && geciciDisk != null
                && string.Equals(programDisk.Name, geciciDisk.Name, StringComparison.OrdinalIgnoreCase);
            // One "program drive" line when the drives are the same or the temp drive is unknown.
            // Otherwise each known drive gets its own line; if only the temp drive is known, only
            // its line appears.
            if (programDisk != null && (ayniDisk || geciciDisk == null))
            {
                sb.AppendLine("PazarApi'nin çalıştığı disk: " + DiskSatiri(programDisk));
            }
            else
            {
                // Geçici klasör farklı bir diskteyse ikisi de gösterilir
                if (programDisk != null)
                {
                    sb.AppendLine("PazarApi'nin çalıştığı disk: " + DiskSatiri(programDisk));
                }
                if (geciciDisk != null)
                {
                    sb.AppendLine("XML dosyalarının indiği disk: " + DiskSatiri(geciciDisk));
                }
            }

            // Yarım kalan indirmelerden artan dosyalar yer tutmaya devam ediyor
            try
            {
                var dizin = new DirectoryInfo(geciciYolu);
                if (dizin.Exists)
                {
                    // Counts top-level temp files matching feed_*.xml* and sums their sizes. A
                    // file whose Length throws adds 0, and any folder error leaves this part out.
                    FileInfo[] artiklar = dizin.GetFiles("feed_*.xml*", SearchOption.TopDirectoryOnly);
                    if (artiklar.Length > 0)
                    {
                        long toplam = artiklar.Sum(f => { try { return f.Length; } catch { return 0L; } });
                        sb.AppendLine();
                        sb.AppendLine("Yarım kalan XML indirmesinden artan dosyalar: " + artiklar.Length + " dosya, " +
                                      BoyutYaz(toplam) + " yer tutuyor.");
                    }
                }
            }
            catch { }

            sb.AppendLine();
            sb.AppendLine("Disk dolarsa XML indirme yarım kalır, stok ve fiyat güncellemeleri hata verir.");
            sb.Append("Yenilemek için tıklayın (dakikada bir kendisi de yenilenir).");

            return sb.ToString();
        }

        private static string DiskSatiri(DriveInfo d)
        {
            return DiskAdi(d) + " — " + BoyutYaz(d.AvailableFreeSpace) + " boş / " + BoyutYaz(d.TotalSize);
        }

        /// <summary>
        /// Yolun bulunduğu diski döndürür. Ağ yolunda ya da disk hazır değilse null döner.
        /// </summary>
        private static DriveInfo DiskBul(string yol)
        {
            try
            {
                // A blank path gives null; a relative path is resolved against the current
                // directory by GetFullPath.
                if (string.IsNullOrWhiteSpace(yol)) return null;
                string kok = Path.GetPathRoot(Path.GetFullPath(yol));
                if (string.IsNullOrWhiteSpace(kok)) return null;
                // A UNC root starting with two backslashes gives null, so callers treat the drive
                // as unknown.
                if (kok.StartsWith(@"\\")) return null; // Ağ yolu: diskte değil sunucuda yer var

                var d = new DriveInfo(kok);
                // A drive that is not ready, such as an empty removable drive, also gives null.
                return d.IsReady ? d : null;
            }
            catch
            {
                return null;
            }
        }

        private static string DiskAdi(DriveInfo d)
        {
            // For example, "C:\" becomes "C:".
            try { return d.Name.TrimEnd('\\'); } catch { return "?"; }
        }

        private static string DoluYuzde(DriveInfo d)
        {
            try
            {
                if (d.TotalSize <= 0) return "?";
                // Example: 500 GB total and 125 GB free give (375 × 100.0) / 500 = 75, so "75".
                // Multiplying by 100.0 first switches to double, which avoids integer truncation
                // and long overflow.
                return Math.Round(((d.TotalSize - d.AvailableFreeSpace) * 100.0) / d.TotalSize, 0).ToString(TrKultur);
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Uses base-1024 tiers with fewer decimals at smaller sizes. For example, 1,610,612,736
        /// bytes is at least 1 GB and gives 1.5 in N1 format, so "1.5 GB" with TrKultur's
        /// separators. Anything under 1 MB is shown in KB, and negative input is clamped to 0.
        /// </summary>
        private static string BoyutYaz(long bayt)
        {
            if (bayt < 0) bayt = 0;
            const double kb = 1024.0, mb = kb * 1024, gb = mb * 1024, tb = gb * 1024;
            if (bayt >= tb) return (bayt / tb).ToString("N2", TrKultur) + " TB";
            if (bayt >= gb) return (bayt / gb).ToString("N1", TrKultur) + " GB";
            if (bayt >= mb) return (bayt / mb).ToString("N0", TrKultur) + " MB";
            return (bayt / kb).ToString("N0", TrKultur) + " KB";
        }
        #endregion

        #region Trendyol Müşteri Soruları

        private void TrendyolSorularMenusunuKur()
        {
        }

        /// <summary>
        /// Trendyol müşteri soruları formunu tek örnek olarak açar ve öne getirir.
        /// </summary>
        public void TrendyolSoruFormunuAc()
        {
            // A new form is created only when none exists or the previous one was disposed, which
            // happens when a form opened with Show is closed.
            if (_tySoruFormu == null || _tySoruFormu.IsDisposed)
            {
                _tySoruFormu = new Trendyol_musteri_sorulari { WindowState = FormWindowState.Maximized };
            }
            _tySoruFormu.Show();
            // A minimized existing form is restored to maximized before it is brought to the
            // front.
            if (_tySoruFormu.WindowState == FormWindowState.Minimized)
                _tySoruFormu.WindowState = FormWindowState.Maximized;
            _tySoruFormu.BringToFront();
            _tySoruFormu.Activate();
        }
        private void pictureBox20_Click(object sender, EventArgs e)
        {
            // Trendyol müşteri soruları formunu açar
            TrendyolSoruFormunuAc();
        }
        #endregion
    }
}
