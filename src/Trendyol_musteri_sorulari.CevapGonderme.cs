/*
 * Handles two manual actions on the selected grid row: forwarding a question to the store owner
 * through MobilKopruServisi, and posting a typed answer straight to Trendyol's Q&A endpoint. Rows
 * that TrendyolSatiriMi rejects go to DigerSahibeGonderAsync or DigerCevapGonderAsync instead.
 * Both Trendyol paths first re-read the question's live status and stop if a definite read shows
 * it closed. Both also read the owner stamp ("_mobil") in a background task. The answer path
 * guards against double sends with _calisiyor, an in-flight key (YoldaIsaretle/YoldanKaldir) and a
 * list of sends whose outcome is unknown. Once the HTTP request has started, a failure is never
 * reported as "not sent"; the live status is checked again instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_musteri_sorulari : Form
    {
        /// <summary>Soruyu mağaza sahibine gönder (merkezi paylaşılan yoldan).</summary>
        private async Task SahibeGonderAsync()
        {
            // Takes the DataRowView behind the current grid row. This is null when no row is
            // current or the row is not bound to a DataRowView.
            var drv = dgv.CurrentRow?.DataBoundItem as DataRowView;
            if (drv == null)
            {
                MessageBox.Show(this, "Listeden bir soru seçin.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Başka pazaryerinin sorusu
            if (!TrendyolSatiriMi(drv)) { await DigerSahibeGonderAsync(drv); return; }

            // The underscore columns hold hidden identifiers. "_soruTam" holds the full question
            // text, and when it is blank the visible "Soru" column is used instead.
            var magazaId = drv["_magazaId"]?.ToString();
            var soruId = drv["_soruId"]?.ToString();
            var soruMetni = drv["_soruTam"]?.ToString();
            if (string.IsNullOrWhiteSpace(soruMetni)) soruMetni = drv["Soru"]?.ToString();

            // All three values are required, and a missing one stops here before any network call
            // is made.
            if (string.IsNullOrWhiteSpace(magazaId) || string.IsNullOrWhiteSpace(soruId) || string.IsNullOrWhiteSpace(soruMetni))
            {
                MessageBox.Show(this, "Bu satırın bilgileri eksik, gönderilemedi.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Hazırlanmış bir taslak varsa mağaza sahibine onunla gönder
            string taslak = (txtCevap.Text ?? "").Trim();
            // The draft is optional and is checked only when it is non-empty. A moderation problem
            // here only warns, and the user may still send the draft. CevapGonderAsync refuses
            // outright in the same case.
            if (taslak.Length > 0)
            {
                string moder = ModerasyonSorunu(taslak);
                if (moder != null && MessageBox.Show(this, moder + System.Environment.NewLine + System.Environment.NewLine +
                        "Taslak yine de mağaza sahibine gönderilsin mi?", "Taslakta sorun var",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }

            long soruIdSayi;
            // If the question id is not numeric, the live-status check and the stamp read are both
            // skipped, so durum keeps the stamp value shown in the grid.
            bool sayisal = long.TryParse(soruId, NumberStyles.Integer, CultureInfo.InvariantCulture, out soruIdSayi);
            var magaza = TyMagazasi(magazaId);
            var gridDamga = drv["_mobil"]?.ToString(); // tablodaki damga
            // The button stays disabled for the whole operation. The finally block re-enables it
            // even when the code returns early inside the try.
            btnSahibeGonder.Enabled = false;
            try
            {
                string durum = gridDamga;
                if (sayisal)
                {
                    if (magaza != null)
                    {
                        // Aktif/pasif kapısı: soru artık cevap beklemiyorsa atlanır.
                        lblDurum.Text = "Sorunun güncel durumu okunuyor...";
                        // ConfigureAwait(true) keeps the continuation on the UI thread, so
                        // lblDurum and MessageBox can be used safely. The IsDisposed check after
                        // each await covers a form that was closed while the call was waiting.
                        var taze = await TyDurumOkuAsync(magaza, soruIdSayi).ConfigureAwait(true);
                        if (IsDisposed) return;
                        // Only a status that was read (Okundu) and reports not open blocks the
                        // send. A null result or an unread status lets the forwarding continue.
                        if (taze != null && taze.Okundu && !taze.Acik)
                        {
                            // Güncel damgaya göre davran
                            string dam = await Task.Run(
                                () => TyMobilDamgasiOku(magazaId, soruIdSayi, gridDamga)).ConfigureAwait(true);
                            // The stamp is re-read from storage rather than taken from the grid,
                            // so SahibindeMi reflects whether the owner already has the question
                            // before TyKapaliSoruyuIsleAsync updates the row.
                            await TyKapaliSoruyuIsleAsync(drv, magazaId, soruIdSayi, taze, SahibindeMi(dam)).ConfigureAwait(true);
                            if (IsDisposed) return;
                            lblDurum.Text = "Soru mağaza sahibine gönderilmedi: artık cevap beklemiyor.";
                            MessageBox.Show(this, KapaliSoruMetni(taze, "Trendyol") +
                                            " Soru mağaza sahibine GÖNDERİLMEDİ.", "Gönderilmedi",
                                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                    }
                    // For an open question, the current stamp replaces the grid value. gridDamga
                    // is passed to the read as the last known value.
                    durum = await Task.Run(
                        () => TyMobilDamgasiOku(magazaId, soruIdSayi, gridDamga)).ConfigureAwait(true);
                }
                // When the stamp shows the question is already with the owner, the stamp text
                // appears in the prompt as the send time. Answering anything but Yes ends here
                // without sending.
                if (SahibindeMi(durum) && MessageBox.Show(this,
                        "Bu soru mağaza sahibine " + durum + " tarihinde zaten gönderilmiş. Yeniden gönderilsin mi?", "Yeniden gönder",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    lblDurum.Text = "Soru zaten gönderilmiş; yeniden gönderilmedi.";
                    return;
                }

                var urunKodu = drv["_urunKodu"]?.ToString();
                var urunAdiGorunen = drv["Ürün"]?.ToString();
                TrendyolSoruCevapAi.UrunBilgisi urun = null;
                // Any exception from the product lookup is swallowed and urun stays null. Later,
                // PazarApiUrunu becomes null rather than false in that case.
                try { urun = await Task.Run(() => TrendyolSoruCevapAi.UrunuBulKesin(
                    urunKodu, urunAdiGorunen, "Trendyol", magazaId)).ConfigureAwait(true); } catch { }
                if (IsDisposed) return;
                // Product data is trusted only on a found, exact match. A found but fuzzy match
                // still counts as not exact, and the grid values are used instead.
                bool kesin = urun != null && urun.Bulundu && urun.KesinEslesme;

                // Görseller: Trendyol'un soruda verdiği resim + ürünün bulunan resimleri
                var trendyolResim = drv["_resimUrl"]?.ToString();
                var trendyolResimler = !string.IsNullOrWhiteSpace(trendyolResim)
                    ? new List<string> { trendyolResim } : new List<string>();
                string siteResmi, pazarResmi;
                // Combines the image from Trendyol's question, if there is one, with the product's
                // images. The exact-match flag decides how the site and marketplace images are
                // picked into the two out values.
                SoruGorselleri.Birlestir(trendyolResimler,
                    urun?.Resimler ?? new List<string>(), kesin, out siteResmi, out pazarResmi);

                // Fields derived from the product are used only when kesin is true; otherwise the
                // grid values or null are sent. For stock, Stok 5 gives "5 adet" and Stok 0 or
                // less gives "stokta yok".
                var soru = new MobilKopruServisi.MobilSoru
                {
                    Pazaryeri = TY,
                    MagazaId = magazaId,
                    MagazaAdi = drv["Mağaza"]?.ToString(),
                    SoruId = soruId,
                    Soru = soruMetni,
                    SoruTarihi = TarihiCevir(drv["Tarih"]?.ToString()),
                    MusteriAdi = drv["Müşteri"]?.ToString(),
                    UrunAdi = kesin && !string.IsNullOrWhiteSpace(urun.UrunAdi) ? urun.UrunAdi : urunAdiGorunen,
                    UrunKodu = kesin ? urun.UrunKodu : urunKodu,
                    UrunResim = siteResmi,
                    PazaryeriResim = pazarResmi,
                    UrunLink = drv["_webUrl"]?.ToString(),
                    UrunAciklama = kesin ? urun.Aciklama : null,
                    UrunKategori = kesin ? urun.KategoriYolu : null,
                    UrunStok = kesin ? (urun.Stok > 0 ? urun.Stok + " adet" : "stokta yok") : null,
                    PazarApiUrunu = urun == null ? (bool?)null : kesin,
                    OtoOnayUygun = false, // elle gönderim: sahibi telefondan onaylar
                    Sessiz = false,
                    EskiGrup = false,
                    Taslak = taslak,
                };

                lblDurum.Text = "Mağaza sahibine gönderiliyor...";
                // Sends a one-element list. SoruSonucunuBul then picks this question's own result
                // out of the batch response by marketplace, store and question id.
                var sonuc = await MobilKopruServisi.SorulariGonderAsync(new List<MobilKopruServisi.MobilSoru> { soru })
                    .ConfigureAwait(true);
                var durumMetin = MobilKopruServisi.SoruSonucunuBul(sonuc, TY, magazaId, soruId, 1);

                // The missing-key case is checked before Basarili, so a store without a key gets
                // this specific warning even if the overall result also failed.
                if (sonuc.AnahtarsizMagazalar.Count > 0 || durumMetin == MobilKopruServisi.SoruSonucTuru.Anahtarsiz)
                {
                    lblDurum.Text = "Bu mağazanın anahtarı yok; soru gönderilmedi.";
                    MessageBox.Show(this, "Bu mağaza için mağaza sahibi anahtarı üretilmemiş, bu yüzden soru kimseye iletilmedi." + Environment.NewLine + Environment.NewLine +
                                    "\"Mağaza Ayarları\" ekranından bu mağazaya anahtar üretip bilgileri sahibine iletin (bütün mağazaların sahibi aynı kişiyse \"Erişim Anahtarları\" ekranındaki üyelik anahtarı da olur).",
                                    "Anahtar yok", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // An overall failure is shown with the service's message, and the row is left
                // unmarked.
                if (!sonuc.Basarili)
                {
                    lblDurum.Text = "Gönderilemedi: " + sonuc.Mesaj;
                    MessageBox.Show(this, "Gönderilemedi: " + sonuc.Mesaj, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Only Yazildi counts as delivered. Every other result falls to the default branch
                // and leaves the row unmarked, so it can be resent.
                switch (durumMetin)
                {
                    case MobilKopruServisi.SoruSonucTuru.Yazildi:
                        // If the local database mark fails, the error is ignored. The grid row is
                        // still updated, so the screen may show SAHİBİNDE even when the stored
                        // mark failed.
                        if (long.TryParse(soruId, out long soruIdSayi2))
                        {
                            try { TrendyolSorularDb.MobilGonderildiIsaretle(magazaId, soruIdSayi2, "yeni"); }
                            catch { }
                        }
                        // Records the send time on the underlying DataRow and sets the visible
                        // status. The next SahibeGonderAsync on this row then reads it as already
                        // with the owner.
                        SahibineGonderildiYaz(drv.Row, DateTime.Now);
                        drv["Durum"] = "SAHİBİNDE";
                        lblDurum.Text = taslak.Length > 0
                            ? "Soru ve taslak mağaza sahibine iletildi; onayı bekleniyor."
                            : "Soru mağaza sahibine iletildi; kendi cevabını yazacak.";
                        MessageBox.Show(this,
                            (taslak.Length > 0
                                 ? "Soru ve hazırladığınız taslak mağaza sahibine iletildi."
                                 : "Soru mağaza sahibine iletildi. Taslak göndermediğiniz için cevabı kendisi yazacak.") +
                            Environment.NewLine + Environment.NewLine +
                            "Sahip telefonundan onayladığında cevap PazarApi üzerinden Trendyol'a gönderilecek. Bunun için PazarApi'nin açık olması gerekiyor; kapalıysa cevap onaylanmış olarak bekler.",
                            "Mağaza Sahibine İletildi",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        break;
                    // Gecersiz gets its own explanation. Any other non-written result gets the
                    // generic one, which points to the question possibly belonging to another
                    // membership.
                    default:
                        // Merkezde yazılmayan soru gönderildi sayılmaz; sebebi ayrı söylensin ki yeniden gönderebilelim
                        string nedenMetin = durumMetin == MobilKopruServisi.SoruSonucTuru.Gecersiz
                            ? "Merkez soruyu kaydedemedi (sorunun bilgileri eksik göründü); mağaza sahibine ulaşmadı."
                            : "Merkez soruyu kaydedemedi; mağaza sahibine ulaşmadı (soru başka bir üyeliğe kayıtlı olabilir, örneğin mağaza devrinden sonra).";
                        lblDurum.Text = "Gönderilmedi: merkez soruyu kaydedemedi.";
                        try
                        {
                            // Writes the marketplace, store, question, result kind and service
                            // message to the developer log. A failure to log is swallowed so that
                            // the warning dialog still appears.
                            GelistiriciGunlugu.Yaz("[EKRAN] Elle mağaza sahibine gönderim merkezde yazılmadı (" + TY + " " + magazaId + "/" + soruId + "): " +
                                durumMetin + " — " + sonuc.Mesaj);
                        }
                        catch { /* günlük başarısız — mesajı engelleme */ }
                        MessageBox.Show(this, nedenMetin + Environment.NewLine + Environment.NewLine +
                            "Soru \"gönderildi\" olarak işaretlenmedi; sorun giderilince yeniden gönderebilirsiniz.",
                            "Mağaza sahibine ulaşmadı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Once the form is disposed, the exception is dropped without any UI. The finally
                // block still touches the button.
                if (IsDisposed) return;
                lblDurum.Text = "Gönderilemedi: " + ex.Message;
                MessageBox.Show(this, "Gönderilemedi: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnSahibeGonder.Enabled = true;
            }
        }

        // Tablodaki tarih "yyyy-MM-dd HH:mm:ss" biçimine çevrilir
        private static string TarihiCevir(string gorunen)
        {
            // Parses first with tr-TR (day before month), then with the current culture. A
            // day-first Turkish value comes out as year-month-day with seconds, and null or
            // unparsable text gives an empty string.
            DateTime t;
            if (DateTime.TryParse(gorunen, new CultureInfo("tr-TR"), DateTimeStyles.None, out t))
                return t.ToString("yyyy-MM-dd HH:mm:ss");
            if (DateTime.TryParse(gorunen, out t))
                return t.ToString("yyyy-MM-dd HH:mm:ss");
            return "";
        }

        /// <summary>
        /// Posts the typed answer for the selected Trendyol question. It runs checks in order:
        /// moderation, length, store, confirmation, in-flight key, live status, local record,
        /// unknown-outcome confirmation, owner warning. Only after all of them does it make the
        /// POST, and it reconciles any doubtful result against the live status.
        /// </summary>
        private async Task CevapGonderAsync()
        {
            var drv = dgv.CurrentRow?.DataBoundItem as DataRowView;
            // Returns silently when no row is selected, unlike SahibeGonderAsync, which shows a
            // message.
            if (drv == null) return;
            if (!TrendyolSatiriMi(drv)) { await DigerCevapGonderAsync(drv); return; }
            // The busy flag is checked after the non-Trendyol delegation, so rows from other
            // marketplaces are not blocked by a running Trendyol send.
            if (_calisiyor) return;

            string metin = (txtCevap.Text ?? "").Trim();
            // Here any moderation problem refuses the answer outright, with no option to override
            // it.
            string m = ModerasyonSorunu(metin);
            if (m != null)
            {
                MessageBox.Show(m, "Gönderilmedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Length is measured after trimming and must be from 10 to 2000 characters inclusive.
            // A 9-character answer is rejected, and a 10-character one passes.
            if (metin.Length < 10 || metin.Length > 2000)
            {
                MessageBox.Show("Cevap 10 ile 2000 karakter arasında olmalı.", "Gönderilmedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var magazaId = drv["_magazaId"]?.ToString();
            long soruId;
            // The id is parsed with the invariant culture. A non-numeric or missing id stops the
            // send before any network call.
            if (!long.TryParse(drv["_soruId"]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out soruId))
            {
                MessageBox.Show(this, "Bu satırın bilgileri eksik, gönderilemedi.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Cevap bu sorunun mağazasının anahtarıyla gider
            var magaza = TyMagazasi(magazaId);
            // The store record supplies SellerId for the URL and the credentials for Yetkilendir.
            // Without it nothing can be sent.
            if (magaza == null)
            {
                MessageBox.Show("Bu sorunun mağazası listede yok; mağazaları yeniden yükleyin.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (MessageBox.Show("Cevap Trendyol'a gönderilecek:" + System.Environment.NewLine + System.Environment.NewLine + metin +
                                System.Environment.NewLine + System.Environment.NewLine +
                                "Cevap Trendyol incelemesinden geçtikten sonra yayımlanır. Gönderilsin mi?",
                                "Cevabı Gönder", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Tablodaki son bilinen değerler (damga ve yerel kayıt okumalarında kullanılır)
            var gridDamga = drv["_mobil"]?.ToString();
            var gridDurum = drv["Durum"]?.ToString();
            var gridCevap = drv["Cevabımız"]?.ToString();
            bool gonderimBasladi = false;
            bool sahibinde = false;
            // The key is built from marketplace, seller and question id. YoldaIsaretle returns
            // false when the key is already marked. This early return happens before the try, so
            // the key, which this call did not mark, is not removed by the finally.
            string izAnahtari = GonderimIzAnahtari(TY, magaza.SellerId, soruId.ToString(CultureInfo.InvariantCulture));
            if (!YoldaIsaretle(izAnahtari))
            {
                MessageBox.Show(this, "Bu soruya cevap şu anda gönderiliyor (kapatılan pencereden). Sonuç kayda işlenince \"Soruları Çek\" ile listeyi yenileyin.",
                    "Gönderilmedi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Set only after the key is marked. The finally clears both the key and the flags on
            // every path out of the try.
            _calisiyor = true;
            CevapDurumunuTazele();
            try
            {
                // Gönderimden hemen önce sorunun gerçek durumunu ve şu anki damgasını oku.
                lblDurum.Text = "Sorunun güncel durumu okunuyor...";
                // The live status is read once before sending. The same result drives both the
                // closed-question gate and TyYerelKapi.
                var once = await TyDurumOkuAsync(magaza, soruId).ConfigureAwait(true);
                if (IsDisposed) return;
                string damga = null;
                TyYerelKayit yerel = null;
                // The stamp and the local record are read together in one background task, and the
                // results are captured into the locals declared above.
                await Task.Run(() =>
                {
                    damga = TyMobilDamgasiOku(magaza.SellerId, soruId, gridDamga);
                    yerel = TyYerelKaydiOku(magaza.SellerId, soruId, gridDurum, gridCevap);
                }).ConfigureAwait(true);
                if (IsDisposed) return;
                sahibinde = SahibindeMi(damga);

                // Aktif/pasif kapısı: soru artık cevap beklemiyorsa gönderim atlanır.
                if (once != null && once.Okundu && !once.Acik)
                {
                    // bizimki only changes the message text. A closed question is never resent,
                    // whether or not the earlier answer matches.
                    bool bizimki = TrendyolSoruDurumu.AyniCevap(once.CevapMetni, metin);
                    await TyKapaliSoruyuIsleAsync(drv, magaza.SellerId, soruId, once, sahibinde).ConfigureAwait(true);
                    if (IsDisposed) return;
                    lblDurum.Text = "Cevap gönderilmedi: soru artık cevap beklemiyor.";
                    MessageBox.Show(this, KapaliSoruMetni(once, "Trendyol") + (bizimki ? " Aynı cevap daha önce gönderilmiş." : "") +
                                    Environment.NewLine + "Cevap GÖNDERİLMEDİ.", "Gönderilmedi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Başka yoldan/önceden gönderim var mı? (yerel kayıt engel olursa dur)
                string yerelAciklama = TyYerelKapi(yerel, once, metin);
                // TyYerelKapi returns an explanation when the local record shows an earlier or
                // other send. In that case TyYerelKapidaDur reports it and nothing is sent.
                if (yerelAciklama != null)
                {
                    TyYerelKapidaDur(drv, yerel, yerelAciklama);
                    return;
                }

                // Sonucu bilinmeyen önceki bir gönderim varsa yeniden göndermeden önce onay istenir
                if (!SonucuBilinmeyeniYenidenGonderOnayi(izAnahtari))
                {
                    // The user declined to resend after an earlier send whose outcome was unknown.
                    lblDurum.Text = "Cevap gönderilmedi.";
                    return;
                }
                if (IsDisposed) return;

                // Warns that the owner may already be answering from the phone, since two answers
                // could reach the customer.
                if (sahibinde && MessageBox.Show(this,
                        "Bu soru " + damga + " tarihinde MAĞAZA SAHİBİNE gönderilmiş; sahibi telefonundan cevaplıyor olabilir. Siz de gönderirseniz müşteriye İKİ cevap gidebilir." + Environment.NewLine + Environment.NewLine + "Yine de gönderilsin mi?",
                        "Soru mağaza sahibinde", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    lblDurum.Text = "Cevap gönderilmedi.";
                    return;
                }
                // Soru mağaza sahibindeyse onay beklenirken yerel kayıt değişmiş olabilir — yeniden okunur
                if (sahibinde)
                {
                    // The local record is re-read because the owner may have answered while the
                    // dialog was open. The local gate is then applied again with the fresh record.
                    var taze = await Task.Run(() => TyYerelKaydiOku(magaza.SellerId, soruId, gridDurum, gridCevap)).ConfigureAwait(true);
                    yerel = taze;
                    if (IsDisposed) return;
                    yerelAciklama = TyYerelKapi(yerel, once, metin);
                    if (yerelAciklama != null)
                    {
                        TyYerelKapidaDur(drv, yerel, yerelAciklama);
                        return;
                    }
                }

                // Bundan sonraki hatalarda istek gitmiş olabilir; "gönderilmedi" denmez
                gonderimBasladi = true;
                // From here on, a failure means the request may have reached Trendyol. The catch
                // block uses gonderimBasladi to choose between "not sent" and "unknown".
                _gonderimSuruyor = true;
                lblDurum.Text = "Cevap Trendyol'a gönderiliyor...";
                // Builds the URL as QnaKok followed by SellerId, "/questions/", the question id
                // and "/answers".
                var adres = QnaKok + magaza.SellerId + "/questions/" + soruId + "/answers";
                // Building the body with JObject escapes quotes and line breaks in the answer. The
                // result is {"text": "..."}.
                var govde = new JObject { { "text", metin } }.ToString();
                int kod;
                bool kabul;
                string cevapGovde;
                using (var istek = new HttpRequestMessage(HttpMethod.Post, adres))
                {
                    Yetkilendir(istek, magaza);
                    istek.Content = new StringContent(govde, Encoding.UTF8, "application/json");
                    // Status and body are read before the response is disposed, so they can still
                    // be logged and shown after the using block.
                    using (var yanit = await _http.SendAsync(istek).ConfigureAwait(true))
                    {
                        kod = (int)yanit.StatusCode;
                        kabul = yanit.IsSuccessStatusCode;
                        cevapGovde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(true);
                    }
                }

                // A non-success code is logged with the response body trimmed to 500 characters,
                // with line feeds replaced by spaces.
                if (!kabul)
                {
                    try { GelistiriciGunlugu.Yaz("[EKRAN] Trendyol cevabı kabul etmedi (" + magaza.SellerId + "/" + soruId + ", HTTP " + kod + "): " + Kirp((cevapGovde ?? "").Replace('\n', ' '), 500)); }
                    catch { /* günlük başarısız — uyarı penceresi engellenmesin */ }
                    // 401/403/429 dışındaki hatalarda cevap gitmiş olabilir — sorunun güncel durumuna bakılır
                    if (kod != 401 && kod != 403 && kod != 429)
                    {
                        // For 401, 403 and 429 the status is not re-read. For any other code, the
                        // answer may have gone through, so the question is checked again.
                        if (!IsDisposed) lblDurum.Text = "Sorunun güncel durumu okunuyor...";
                        var sonra = await TyDurumOkuAsync(magaza, soruId).ConfigureAwait(true);
                        // If the question is now closed with a matching answer, the rejected
                        // request is treated as a success. A different answer is handled as a
                        // closed question.
                        if (sonra != null && sonra.Okundu && !sonra.Acik)
                        {
                            if (TrendyolSoruDurumu.AyniCevap(sonra.CevapMetni, metin))
                            {
                                await TyBasariliGonderimAsync(drv, magaza, soruId, metin, sahibinde).ConfigureAwait(true);
                                return;
                            }
                            await TyKapaliSoruyuIsleAsync(drv, magaza.SellerId, soruId, sonra, sahibinde).ConfigureAwait(true);
                            if (IsDisposed) return;
                            lblDurum.Text = "Cevap gönderilmedi: soru artık cevap beklemiyor.";
                            MessageBox.Show(this, KapaliSoruMetni(sonra, "Trendyol") + Environment.NewLine + "Cevabınız gönderilmedi.",
                                "Gönderilmedi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                    }
                    // The question is still open or unreadable, so the rejection is reported with
                    // the body trimmed to 600 characters.
                    if (IsDisposed) return;
                    lblDurum.Text = "Cevap gönderilemedi (Trendyol).";
                    MessageBox.Show(this, "Trendyol cevabı kabul etmedi (HTTP " + kod + "):" + Environment.NewLine + Environment.NewLine +
                                    Kirp((cevapGovde ?? "").Trim(), 600), "Gönderilemedi",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                await TyBasariliGonderimAsync(drv, magaza, soruId, metin, sahibinde).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // İstek gönderilmeden önceki hatalarda cevap gitmemiştir
                if (!gonderimBasladi)
                {
                    // The failure happened before the request started, so the answer definitely
                    // did not go out.
                    if (IsDisposed) return;
                    lblDurum.Text = "Cevap gönderilmedi.";
                    MessageBox.Show(this, "Cevap GÖNDERİLMEDİ (hazırlık aşamasında hata): " + ex.Message, "Hata",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // İstek gitti, sonuç bilinmiyor: önce sorunun güncel durumuna bakılır, okunamazsa "BİLİNMİYOR" bırakılır
                var sonra = await TyDurumOkuAsync(magaza, soruId).ConfigureAwait(true);
                // Uses the same reconciliation as the non-success branch. A closed question with a
                // matching answer counts as a success.
                if (sonra != null && sonra.Okundu && !sonra.Acik)
                {
                    if (TrendyolSoruDurumu.AyniCevap(sonra.CevapMetni, metin))
                    {
                        await TyBasariliGonderimAsync(drv, magaza, soruId, metin, sahibinde).ConfigureAwait(true);
                        return;
                    }
                    await TyKapaliSoruyuIsleAsync(drv, magaza.SellerId, soruId, sonra, sahibinde).ConfigureAwait(true);
                    if (IsDisposed) return;
                    lblDurum.Text = "Cevap gönderilmedi: soru artık cevap beklemiyor.";
                    MessageBox.Show(this, KapaliSoruMetni(sonra, "Trendyol") + Environment.NewLine + "Cevabınız gönderilmedi.",
                        "Gönderilmedi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Sonucu bilinmeyen gönderim kaydedilir
                SonucuBilinmeyenEkle(izAnahtari);
                // The key is stored as an unknown-outcome send before the disposal check. A later
                // attempt on the same question then asks for confirmation even if this window has
                // closed.
                if (IsDisposed)
                {
                    // Pencere kapalıysa sonuç yalnız günlüğe yazılır
                    try { GelistiriciGunlugu.Yaz("[EKRAN] Pencere kapalıyken Trendyol cevabının sonucu bilinmiyor (" + magaza.SellerId + "/" + soruId + "): " + ex.Message); }
                    catch { }
                    return;
                }
                lblDurum.Text = "Cevabın sonucu BİLİNMİYOR (Trendyol).";
                MessageBox.Show(this,
                    "Cevabın Trendyol'a ulaşıp ulaşmadığı BİLİNMİYOR (" + ex.Message + ")." +
                    Environment.NewLine + Environment.NewLine +
                    "YENİDEN GÖNDERMEDEN ÖNCE Trendyol satıcı panelinden kontrol edin; aksi halde müşteriye iki cevap gidebilir.",
                    "Sonuç bilinmiyor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Removes the in-flight key and clears both flags. The button state is refreshed
                // only while the form still exists.
                YoldanKaldir(izAnahtari);
                _gonderimSuruyor = false;
                _calisiyor = false;
                if (!IsDisposed) CevapDurumunuTazele();
            }
        }
    }
}
