using System;
using System.Data;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Trendyol müşteri soruları. Ürün sayfası sorularını çeker, onaylı cevabı
    /// Trendyol'a gönderir.
    /// </summary>
    public partial class Trendyol_musteri_sorulari : Form
    {
        /// <summary>
        /// Trendyol'a başarıyla gönderilen cevabın yerel kaydını yapar, soru mağaza
        /// sahibindeyse telefondan kaldırmayı dener ve sonucu kullanıcıya gösterir.
        /// </summary>
        private async Task TyBasariliGonderimAsync(DataRowView drv, TrendyolMagazaItem magaza, long soruId,
            string metin, bool sahibinde)
        {
            // The tracking key is built from TY, the seller id and the question id in invariant
            // format. It is cleared first, so clearing does not depend on whether the local write
            // or the phone close succeeds.
            SonucuBilinmeyenKaldir(GonderimIzAnahtari(TY, magaza.SellerId, soruId.ToString(CultureInfo.InvariantCulture)));

            // Stays null when the local write succeeds. Otherwise it holds the exception message,
            // which later switches the dialog to a warning icon and adds the "do not answer again"
            // paragraph.
            string yerelSorun = null;
            try
            {
                // The database write runs on a thread-pool thread. ConfigureAwait(true) brings the
                // continuation back to the UI thread, which the later control updates need.
                await Task.Run(delegate { TrendyolSorularDb.CevabiIsaretle(magaza.SellerId, soruId, metin); })
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // The exception is recorded, not rethrown, because the answer has already reached
                // Trendyol; the failure is only reported to the user.
                yerelSorun = ex.Message;
            }

            // Stays empty unless the question was with the owner and the phone close did not
            // report a clean close.
            string merkezNotu = "";
            if (sahibinde)
            {
                // Formatted with the invariant culture so the id matches the form used in the
                // tracking key.
                string no = soruId.ToString(CultureInfo.InvariantCulture);
                MobilKopruServisi.KapanisSonucu sonuc =
                    await MerkezdeKapatAsync(TY, magaza.SellerId, no).ConfigureAwait(true);
                // Three outcomes. If MerkezdeYolda reports an approval already underway, the first
                // note is shown. If MerkezdeKapandi reports a close, no note is added. Any other
                // result adds the "could not remove" note.
                if (MerkezdeYolda(sonuc, no))
                    merkezNotu = "Mağaza sahibi de bu soruyu az önce telefonundan onaylamış. PazarApi, "
                        + "sahibin cevabını göndermeden önce soruyu Trendyol'dan yeniden okur; "
                        + "ikinci cevap gitmez.";
                else if (!MerkezdeKapandi(sonuc, no))
                    merkezNotu = "Soru mağaza sahibinin telefonundan şu an kaldırılamadı. Sahibiniz "
                        + "onaylasa da PazarApi göndermeden önce soruyu Trendyol'dan yeniden okur.";
            }

            // Yerel kayıt pencere durumundan bağımsız yapılır; pencere kapalıysa yalnız
            // günlüğe yazılır.
            if (this.IsDisposed)
            {
                // Logging is wrapped so a logging error cannot escape from a send that has already
                // completed. No control is touched because the window is gone.
                try
                {
                    // With a successful local write, the entry ends in "(sellerId/questionId);
                    // yerel kayıt: tamam".
                    GelistiriciGunlugu.Yaz("[EKRAN] Pencere kapalıyken Trendyol cevabı tamamlandı ("
                        + magaza.SellerId + "/" + soruId.ToString()
                        + "); yerel kayıt: " + (yerelSorun ?? "tamam")
                        + (sahibinde ? ", telefondan kaldırma denendi" : ""));
                }
                catch { }
                // Returning here skips the grid and dialog updates, which would fail on a disposed
                // form.
                return;
            }

            // Ekrandaki satır güncellenir.
            try
            {
                // Errors while rewriting the row are swallowed, so the status label and the
                // confirmation dialog still appear.
                drv["Cevabımız"] = TekSatir(metin);
                // A zero in _saat and an empty Bekleme clear the waiting display for this row.
                drv["_saat"] = 0;
                drv["Bekleme"] = "";
                drv["Durum"] = "CEVAP GÖNDERİLDİ";
                NedenSatiriniTazele(drv);
            }
            catch { }
            // Set before the modal dialog, so the label is already updated while the box is open.
            this.lblDurum.Text = "Cevap iletildi. Trendyol incelemesinden sonra yayımlanacak.";

            // Built from up to three paragraphs: the base confirmation, the optional phone note,
            // and the optional local-write warning.
            MessageBox.Show(this,
                "Cevabınız Trendyol'a iletildi." + Environment.NewLine + Environment.NewLine +
                "Trendyol cevabı incelemeden geçirip yayımlar; sonucu listede \"Cevaplandı\" ya " +
                "da \"Cevap reddedildi\" olarak göreceksiniz." +
                (merkezNotu.Length == 0 ? "" : Environment.NewLine + Environment.NewLine + merkezNotu) +
                (yerelSorun == null ? ""
                    : Environment.NewLine + Environment.NewLine +
                      "DİKKAT: yerel kayıt güncellenemedi (" + yerelSorun + "). Soru listede bekliyor " +
                      "görünebilir; YENİDEN CEVAPLAMAYIN, \"Soruları Çek\" ile listeyi yenileyin."),
                "Gönderildi", MessageBoxButtons.OK,
                yerelSorun == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Trendyol yerel cevap kaydı. Kayıt okunamazsa listedeki durum esas alınır.
        /// </summary>
        private sealed class TyYerelKayit
        {
            /// <summary>
            /// After TyYerelKaydiOku, Durum holds either the stored status or the literal "CEVAP
            /// GÖNDERİLDİ" taken from the grid. Cevap holds the matching answer text.
            /// </summary>
            public string Durum, Cevap;
            /// <summary>
            /// Set true only on the path where reading the store threw.
            /// </summary>
            public bool Okunamadi;
        }

        /// <summary>
        /// kayit[0] is the stored status and kayit[1] the stored answer. A null record leaves both
        /// null, which TyYerelKapi treats as no local objection.
        /// </summary>
        private static TyYerelKayit TyYerelKaydiOku(string magazaId, long soruId, string gridDurum, string gridCevap)
        {
            try
            {
                string[] kayit = TrendyolSorularDb.CevapKaydiOku(magazaId, soruId);
                string durum = kayit == null ? null : kayit[0];
                string cevap = kayit == null ? null : kayit[1];

                // Listede gönderildi görünen ama yerelde hâlâ bekleyen soru gönderilmiş sayılır.
                if (string.Equals((gridDurum ?? "").Trim(), "CEVAP GÖNDERİLDİ", StringComparison.Ordinal)
                    && (string.IsNullOrWhiteSpace(durum)
                        || string.Equals(durum.Trim(), "WAITING_FOR_ANSWER", StringComparison.OrdinalIgnoreCase)))
                {
                    // Example: the grid shows "CEVAP GÖNDERİLDİ" while the store still says
                    // "waiting_for_answer". Durum becomes "CEVAP GÖNDERİLDİ". The grid comparison
                    // is ordinal and case-sensitive after trimming; the store comparison ignores
                    // case.
                    durum = "CEVAP GÖNDERİLDİ";
                    if (!string.IsNullOrWhiteSpace(gridCevap))
                    {
                        // The grid's answer replaces the stored one only when it is non-blank;
                        // otherwise the stored text, possibly null, is kept.
                        cevap = gridCevap;
                    }
                }

                return new TyYerelKayit
                {
                    Durum = durum,
                    Cevap = cevap,
                };
            }
            catch (Exception ex)
            {
                // Logging failures are ignored, so the fallback below is always returned.
                try
                {
                    GelistiriciGunlugu.Yaz("[EKRAN] Trendyol yerel cevap kaydı okunamadı ("
                        + magazaId + "/" + soruId.ToString() + "): " + ex.Message);
                }
                catch { }

                // If the store cannot be read, the grid alone decides. A row shown as sent is
                // treated as sent, with the grid's answer. Otherwise Durum is null, which lets the
                // send through.
                bool gridGonderilmis = string.Equals((gridDurum ?? "").Trim(),
                    "CEVAP GÖNDERİLDİ", StringComparison.Ordinal);
                return new TyYerelKayit
                {
                    Okunamadi = true,
                    Durum = gridGonderilmis ? "CEVAP GÖNDERİLDİ" : null,
                    Cevap = gridGonderilmis ? gridCevap : null,
                };
            }
        }

        /// <summary>
        /// Yerel kayda göre Trendyol cevap gönderiminin durdurulup durdurulmayacağı.
        /// <returns>null ise cevap serbest, aksi hâlde gerekçesi.</returns>
        /// </summary>
        private static string TyYerelKapi(TyYerelKayit yerel, SoruDurumOkuma once, string metin)
        {
            // A null return means the send is allowed. No record, or a blank status, never blocks.
            if (yerel == null || string.IsNullOrWhiteSpace(yerel.Durum))
            {
                return null;
            }

            string durum = yerel.Durum.Trim();

            // The fresh read counts only when Okundu is true, so a failed read behaves exactly
            // like a null argument.
            bool simdiReddedildi = once != null && once.Okundu && once.CevapReddedildi;
            bool simdiAcik = once != null && once.Okundu && once.Acik;

            // Exact, case-sensitive match against the trimmed status.
            if (durum == "CEVAP GÖNDERİLDİ")
            {
                // Trendyol önceki cevabı reddettiyse soru yeniden cevaplanabilir.
                if (simdiReddedildi)
                {
                    // A rejection seen in a successful fresh read overrides the stored "sent"
                    // state.
                    return null;
                }

                // Both branches block. AyniCevap only chooses between the "same answer" message
                // and the more general "an answer was already sent" message.
                if (TrendyolSoruDurumu.AyniCevap(yerel.Cevap, metin))
                {
                    return "Bu cevap bu soruya PazarApi üzerinden zaten gönderilmiş (bu ekrandan ya da mağaza sahibinin " +
                        "telefon onayıyla); Trendyol incelemesi sürüyor olabilir." + Environment.NewLine + Environment.NewLine +
                        "Aynı cevap ikinci kez GÖNDERİLMEDİ.";
                }
                return "Bu soruya PazarApi üzerinden zaten bir cevap gönderilmiş (bu ekrandan ya da mağaza " +
                    "sahibinin telefon onayıyla); cevap Trendyol incelemesinde olabilir." + Environment.NewLine + Environment.NewLine +
                    "Müşteriye ikinci cevap gitmesin diye cevabınız GÖNDERİLMEDİ. Trendyol o cevabı reddederse soru yeniden " +
                    "cevaplanabilir.";
            }

            // Any stored status other than WAITING_FOR_ANSWER (case-insensitive) blocks unless the
            // fresh read says the question is open. Example: a stored "ANSWERED" with no fresh
            // read blocks. The same status with Okundu and Acik both true returns null.
            if (!string.Equals(durum, "WAITING_FOR_ANSWER", StringComparison.OrdinalIgnoreCase)
                && !simdiAcik)
            {
                return "Bu soru kayıtlarımızda artık cevap beklemiyor (" + DurumEtiketi(durum)
                    + ") ve Trendyol'daki güncel durumu şu an okunamadı." + Environment.NewLine + Environment.NewLine +
                    "Müşteriye ikinci cevap gitmesin diye cevabınız GÖNDERİLMEDİ. " +
                    "Biraz sonra yeniden deneyin ya da \"Soruları Çek\" ile listeyi yenileyin.";
            }

            // Reached for a stored WAITING_FOR_ANSWER, or for another status that the fresh read
            // shows as open.
            return null;
        }

        /// Gönderim yerel kapıda durduğunda satırı yerel kayda göre günceller ve gerekçeyi gösterir.
        private void TyYerelKapidaDur(DataRowView drv, TyYerelKayit yerel, string engel)
        {
            // The row and label are only touched while the form exists.
            if (this.IsDisposed)
            {
                return;
            }

            try
            {
                // The row is rewritten only when the record has a status. The answer column is
                // overwritten only when the record has text, so an existing displayed answer is
                // kept otherwise.
                if (drv != null && yerel != null && !string.IsNullOrWhiteSpace(yerel.Durum))
                {
                    if (!string.IsNullOrWhiteSpace(yerel.Cevap))
                    {
                        drv["Cevabımız"] = TekSatir(yerel.Cevap);
                    }
                    drv["_saat"] = 0;
                    drv["Bekleme"] = "";
                    // The raw stored status is passed through DurumEtiketi, as in the block
                    // message, so the grid and the dialog show the same label.
                    drv["Durum"] = DurumEtiketi(yerel.Durum.Trim());
                    NedenSatiriniTazele(drv);
                }
            }
            catch { }

            // This label is shown for every block reason, whatever the specific message in engel
            // says.
            this.lblDurum.Text = "Cevap gönderilmedi: soru zaten cevaplanmış ya da cevap beklemiyor.";
            MessageBox.Show(this, engel, "Gönderilmedi", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // --------- işlem bayrakları + taslak/gönderim --

        private static string SatirAnahtari(DataRowView drv)
        {
            // Joins marketplace, store id and question id with '|'. A null or DBNull column
            // contributes an empty segment. The key, not the DataRowView reference, is compared
            // after awaits.
            return drv["_pazaryeri"] + "|" + drv["_magazaId"] + "|" + drv["_soruId"];
        }

        private bool AyniSatirSecili(string anahtar)
        {
            // The current row's bound item is read as a DataRowView. A null current row or a
            // different item type counts as "not the same row".
            DataRowView secili = this.dgv.CurrentRow == null
                ? null
                : this.dgv.CurrentRow.DataBoundItem as DataRowView;
            return secili != null && SatirAnahtari(secili) == anahtar;
        }

        private CancellationToken DigerIsBaslat()
        {
            // _calisiyor is what DigerSahibeGonderAsync checks to refuse a second operation. A new
            // token source is created for each operation.
            _calisiyor = true;
            _iptal = new CancellationTokenSource();
            // Every action button is disabled and only the stop button is enabled, so no second
            // action can start from the form while this one runs.
            btnCek.Enabled = false;
            btnDurdur.Enabled = true;
            btnTaslak.Enabled = false;
            btnCevapla.Enabled = false;
            btnSahibeGonder.Enabled = false;
            return _iptal.Token;
        }

        private void DigerIsBitir()
        {
            // The flag is cleared before the disposed check, so it never stays set after the
            // window closes.
            _calisiyor = false;
            if (this.IsDisposed)
            {
                return;
            }
            // The draft and answer buttons are not re-enabled directly here; only fetch and
            // send-to-owner are turned back on before CevapDurumunuTazele runs.
            btnCek.Enabled = true;
            btnDurdur.Enabled = false;
            btnSahibeGonder.Enabled = true;
            CevapDurumunuTazele();
        }

        private async Task DigerTaslakUretAsync(DataRowView drv)
        {
            // An unknown or missing marketplace name returns silently, before any state is
            // changed.
            IPazaryeriSoruKaynagi kaynak = PazaryeriSoruKaynaklari.Bul(drv["_pazaryeri"] == null ? null : drv["_pazaryeri"].ToString());
            if (kaynak == null)
            {
                return;
            }

            // DBNull is checked before Convert.ToBoolean, which would throw on it. Order questions
            // are refused before any paid work starts.
            if (drv["_siparis"] != DBNull.Value && Convert.ToBoolean(drv["_siparis"]))
            {
                MessageBox.Show(this,
                    "Bu bir SİPARİŞ sorusu — cevabı ürün bilgisinden üretilemez." + Environment.NewLine + Environment.NewLine +
                    "Cevabı kendiniz yazıp gönderebilir ya da soruyu mağaza sahibine iletebilirsiniz.",
                    "Taslak üretilmedi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // All needed values are copied out of the row before the first await, because the user
            // may select another row while the work runs.
            string anahtar = SatirAnahtari(drv);
            string soru = drv["_soruTam"] == null ? null : drv["_soruTam"].ToString();
            string urunKodu = drv["_urunKodu"] == null ? null : drv["_urunKodu"].ToString();
            string urunAdi = drv["Ürün"] == null ? null : drv["Ürün"].ToString();
            string magazaId = drv["_magazaId"] == null ? null : drv["_magazaId"].ToString();
            string soruId = drv["_soruId"] == null ? null : drv["_soruId"].ToString();
            // Restored on each early exit, so the label does not stay stuck on the "preparing"
            // text.
            string eskiDurum = lblDurum.Text;

            // Called only after the cheap early returns. From here on, the finally block always
            // runs DigerIsBitir.
            CancellationToken ct = DigerIsBaslat();
            try
            {
                lblDurum.Text = HazirlaniyorMetni;

                TrendyolSoruCevapAi.UrunBilgisi urun = null;
                TrendyolSorularDb.MagazaAyar ayar = null;
                PazaryeriSorularDb.ListeSatiri taze = null;
                // Three independent reads run in one background task: the product match, the store
                // settings (keyed by marketplace and store id) and the question row freshly read
                // from disk.
                await Task.Run(delegate
                {
                    urun = TrendyolSoruCevapAi.UrunuBulKesin(urunKodu, urunAdi, kaynak.KodPlatformu, magazaId);
                    ayar = TrendyolSorularDb.AyarOku(PazaryeriSoruKaynaklari.AyarAnahtari(kaynak.Pazaryeri, magazaId));
                    taze = PazaryeriSorularDb.SoruGetir(kaynak.Pazaryeri, magazaId, soruId);
                }).ConfigureAwait(true);

                if (this.IsDisposed)
                {
                    return;
                }

                // Only the exact status "BEKLIYOR" passes. A row missing from disk is treated as
                // no longer waiting.
                if (taze == null || taze.Durum != "BEKLIYOR")
                {
                    lblDurum.Text = eskiDurum;
                    MessageBox.Show(this,
                        "Bu soru artık cevap beklemiyor (cevaplanmış ya da pazaryerinde kapanmış); taslak ÜRETİLMEDİ." + Environment.NewLine +
                        "\"Soruları Çek\" ile listeyi yenileyin.",
                        "Taslak üretilmedi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Sorunun mağaza sahibine gidip gitmediğine diskten yeni okunan kayıtla bakılır.
                bool gitmis = SahibindeMi(taze.MobilGonderim);
                // The owner copy only triggers a confirmation here. Answering No restores the
                // label and stops.
                if (gitmis)
                {
                    if (MessageBox.Show(this,
                            "Bu soru " + taze.MobilGonderim + " tarihinde mağaza sahibine gönderilmiş (taslağı " +
                            "gitmiş olabilir). Yine de ÜCRETLİ taslak üretilsin mi?",
                            "Soru mağaza sahibinde", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        lblDurum.Text = eskiDurum;
                        return;
                    }
                }

                // Listemizde bulunamayan ürüne, mağaza ayarı izin vermiyorsa taslak üretilmez.
                if (urun == null || !urun.Bulundu)
                {
                    // A null settings object does not stop drafting for an unmatched product; only
                    // a setting that explicitly disallows it does.
                    if (ayar != null && !ayar.ListedeYoksaUret)
                    {
                        lblDurum.Text = eskiDurum;
                        MessageBox.Show(this,
                            "Bu ürün bizim ürün listemizde bulunamadı." + Environment.NewLine + Environment.NewLine +
                            kaynak.GorunenAd + " tarafındaki kod: " + (string.IsNullOrWhiteSpace(urunKodu) ? "-" : urunKodu) +
                            Environment.NewLine + "Ürün adı: " + (urunAdi == null ? "-" : urunAdi) +
                            Environment.NewLine + Environment.NewLine +
                            "Entegre etmediğimiz bir ürün hakkında yazılacak cevap tahmine dayanır. Bu mağaza için cevap "
                            + "üretilmesini istiyorsanız \"Mağaza Ayarları\" ekranından \"Listemizde olmayan ürüne de cevap üret\" seçeneğini açın.",
                            "Taslak üretilmedi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }

                // Taslaktan önce sorunun pazaryerindeki güncel durumu okunur.
                SoruMagazasi dtMagaza = OnbellektenMagaza(kaynak.Pazaryeri, magazaId);
                // If the store is not in the loaded list, the marketplace read is skipped and
                // drafting relies on the disk state alone.
                if (dtMagaza != null)
                {
                    SoruDurumOkuma pzDurum = await DigerDurumOkuAsync(kaynak, dtMagaza, soruId, ct).ConfigureAwait(true);
                    if (this.IsDisposed)
                    {
                        return;
                    }
                    // Only a successful read that reports the question closed stops the draft. A
                    // failed read, or one that reports it open, continues.
                    if (pzDurum != null && pzDurum.Okundu && !pzDurum.Acik)
                    {
                        // gitmis is passed on so the closed-question handling knows whether the
                        // owner had received the question.
                        await DigerKapaliSoruyuIsleAsync(drv, kaynak, magazaId, soruId, gitmis).ConfigureAwait(true);
                        if (this.IsDisposed)
                        {
                            return;
                        }
                        lblDurum.Text = "Cevap hazırlanmadı: soru artık cevap beklemiyor.";
                        MessageBox.Show(this, KapaliSoruMetni(pzDurum, kaynak.GorunenAd) + " Cevap HAZIRLANMADI.",
                            "Cevap hazırlanmadı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }

                // The text differs when the automatic round is busy, because the draft waits for
                // that round to finish.
                HazirlikSayaciniBaslat(PazaryeriOtomatikSoruCevap.Mesgul
                    ? "Otomatik tur bitince cevap hazırlanacak (1-2 dakika sürebilir)..."
                    : HazirlaniyorMetni);

                // Cancelling ct ends in one of the OperationCanceledException handlers below.
                string taslak = await PazaryeriOtomatikSoruCevap.EkranTaslagiUretAsync(
                    kaynak, magazaId, soruId, urun, soru, urunAdi, urunKodu, ct).ConfigureAwait(true);
                if (this.IsDisposed)
                {
                    return;
                }

                HazirlikSayaciniDurdur("Taslak hazır (" + kaynak.GorunenAd + "); okuyup düzelttikten sonra gönderin."
                    + (urun != null && urun.Bulundu ? ""
                        : "  Ürün listemizde BULUNAMADI — cevap tahmine dayanıyor olabilir."));

                // If another row is now selected, the draft is not written into that row's box. It
                // goes to the clipboard, and a clipboard failure is ignored.
                if (AyniSatirSecili(anahtar))
                {
                    txtCevap.Text = taslak;
                }
                else
                {
                    try { Clipboard.SetText(taslak); } catch { }
                    MessageBox.Show(this,
                        "Taslak hazırlanırken başka bir soruya geçtiniz; metin o sorunun kutusuna YAZILMADI, panoya kopyalandı:" +
                        Environment.NewLine + Environment.NewLine + taslak, "Taslak hazır", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                CevapDurumunuTazele();

                // Moderation is checked after the draft is shown and only warns; the text stays in
                // place for editing.
                string engel = ModerasyonSorunu(taslak, kaynak.GorunenAd);
                if (engel != null)
                {
                    MessageBox.Show(this,
                        "Taslak hazır ama gönderime uygun değil: " + engel + Environment.NewLine + Environment.NewLine +
                        "Metni düzeltip gönderebilirsiniz.", "Dikkat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The filter separates the user's own cancellation from other cancellations, which
                // are reported below as timeouts.
                HazirlikSayaciniDurdur(IsDisposed ? null : "Durduruldu; taslak üretilmedi.");
            }
            catch (OperationCanceledException ex)
            {
                if (!IsDisposed)
                {
                    HazirlikSayaciniDurdur(eskiDurum);
                    MessageBox.Show(this, HazirlanamadiMetni("zaman aşımı: " + ex.Message),
                        "Cevap", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    HazirlikSayaciniDurdur(eskiDurum);
                    MessageBox.Show(this, HazirlanamadiMetni(ex.Message), "Cevap",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                // Runs on every exit, including the early returns made before the counter was
                // started, and always ends with DigerIsBitir.
                HazirlikSayaciniDurdur(null);
                DigerIsBitir();
            }
        }

        /// <summary>
        /// Diğer pazaryeri soruları mağaza sahibine gönderme.
        ///
        /// Sorunun güncel durumu okunur, zaten gidip gitmediği ölçülür; taslak kutusunda
        /// metin varsa soruyla birlikte olduğu gibi iletilir.
        /// </summary>
        private async Task DigerSahibeGonderAsync(DataRowView drv)
        {
            // The request is refused, not queued, while another operation holds _calisiyor.
            if (_calisiyor)
            {
                MessageBox.Show(this,
                    "Şu anda başka bir işlem sürüyor (soru çekimi ya da taslak üretimi). Soru GÖNDERİLMEDİ; işlem bitince yeniden deneyin.",
                    "Bekleyin", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            IPazaryeriSoruKaynagi kaynak = PazaryeriSoruKaynaklari.Bul(drv["_pazaryeri"] == null ? null : drv["_pazaryeri"].ToString());
            string magazaId = drv["_magazaId"] == null ? null : drv["_magazaId"].ToString();
            string soruId = drv["_soruId"] == null ? null : drv["_soruId"].ToString();
            // A missing marketplace, store id or question id stops the request before any state
            // changes.
            if (kaynak == null || string.IsNullOrWhiteSpace(magazaId) || string.IsNullOrWhiteSpace(soruId))
            {
                MessageBox.Show(this, "Bu satırın bilgileri eksik, gönderilemedi.", "Hata",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // An empty trimmed box means the question is forwarded without a draft, and a null
            // draft is passed below.
            string taslak = (this.txtCevap.Text == null ? "" : this.txtCevap.Text).Trim();
            if (taslak.Length > 0)
            {
                // A moderation problem only asks for confirmation. Answering No returns before
                // DigerIsBaslat, so nothing needs resetting.
                string engel = ModerasyonSorunu(taslak, kaynak.GorunenAd);
                if (engel != null
                    && MessageBox.Show(this, engel + Environment.NewLine + Environment.NewLine +
                            "Taslak yine de mağaza sahibine gönderilsin mi?",
                            "Taslakta sorun var", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }
            }

            string anahtar = SatirAnahtari(drv);
            string magazaAdi = drv["Mağaza"] == null ? null : drv["Mağaza"].ToString();
            // Drives the row update in the finally block.
            bool basarili = false;
            CancellationToken ct = DigerIsBaslat();
            try
            {
                PazaryeriSorularDb.ListeSatiri taze;
                try
                {
                    // A failed disk read aborts with a label-only message. The finally block still
                    // re-enables the buttons.
                    taze = await Task.Run(() => PazaryeriSorularDb.SoruGetir(kaynak.Pazaryeri, magazaId, soruId)).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    lblDurum.Text = "Sorunun güncel durumu okunamadı, gönderilmedi: " + ex.Message;
                    return;
                }
                if (taze == null)
                {
                    MessageBox.Show(this, "Soru yerel kayıtlarda bulunamadı; \"Soruları Çek\" ile listeyi yenileyin.",
                        "Gönderilmedi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Same gate as the draft path: only "BEKLIYOR" can be forwarded.
                if (taze.Durum != "BEKLIYOR")
                {
                    MessageBox.Show(this, "Bu soru artık cevap beklemiyor (pazaryerinde kapanmış).",
                        "Gönderilmedi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Read from the fresh disk row, not the grid, so a forward made elsewhere is
                // noticed.
                bool dahaOnceGitti = SahibindeMi(taze.MobilGonderim);

                SoruMagazasi magaza = OnbellektenMagaza(kaynak.Pazaryeri, magazaId);
                // The marketplace status is read only for stores in the loaded list. Otherwise the
                // disk state decides.
                if (magaza != null)
                {
                    lblDurum.Text = "Sorunun güncel durumu okunuyor...";
                    SoruDurumOkuma pzDurum = await DigerDurumOkuAsync(kaynak, magaza, soruId, ct).ConfigureAwait(true);
                    if (this.IsDisposed)
                    {
                        return;
                    }
                    if (pzDurum != null && pzDurum.Okundu && !pzDurum.Acik)
                    {
                        await DigerKapaliSoruyuIsleAsync(drv, kaynak, magazaId, soruId, dahaOnceGitti).ConfigureAwait(true);
                        if (this.IsDisposed)
                        {
                            return;
                        }
                        lblDurum.Text = "Soru mağaza sahibine gönderilmedi: artık cevap beklemiyor.";
                        MessageBox.Show(this, KapaliSoruMetni(pzDurum, kaynak.GorunenAd) + " Soru mağaza sahibine GÖNDERİLMEDİ.",
                            "Gönderilmedi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }

                // A repeat forward needs explicit confirmation; declining leaves a label message
                // only.
                if (dahaOnceGitti
                    && MessageBox.Show(this,
                            "Bu soru mağaza sahibine " + taze.MobilGonderim + " tarihinde zaten gönderilmiş. " +
                            "Yeniden gönderilsin mi?", "Yeniden gönder", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    lblDurum.Text = "Soru zaten gönderilmiş; yeniden gönderilmedi.";
                    return;
                }

                // Looked up again. If the store is not cached, a minimal SoruMagazasi is built
                // from the row's marketplace, store id and store name.
                SoruMagazasi gidecekMagaza = OnbellektenMagaza(kaynak.Pazaryeri, magazaId);
                if (gidecekMagaza == null)
                {
                    gidecekMagaza = new SoruMagazasi();
                    gidecekMagaza.Pazaryeri = kaynak.Pazaryeri;
                    gidecekMagaza.MagazaId = magazaId;
                    gidecekMagaza.MagazaAdi = magazaAdi;
                }

                lblDurum.Text = (PazaryeriOtomatikSoruCevap.Mesgul
                    ? "Otomatik tur çalışıyor, bitmesi bekleniyor; sonra " : "")
                    + "mağaza sahibine gönderiliyor...";
                // The question object comes from the fresh disk row. dahaOnceGitti and the draft,
                // or null, are passed through unchanged.
                PazaryeriOtomatikSoruCevap.ElleGonderimSonucu sonuc =
                    await PazaryeriOtomatikSoruCevap.ElleGonderAsync(kaynak, gidecekMagaza, taze.Soru, false,
                        dahaOnceGitti, ct,
                        taslak.Length > 0 ? taslak : null).ConfigureAwait(true);
                if (this.IsDisposed)
                {
                    return;
                }
                // The service's own message is shown whether the call succeeded or not.
                lblDurum.Text = sonuc.Mesaj;

                if (!sonuc.Basarili)
                {
                    MessageBox.Show(this, sonuc.Mesaj, "Gönderilmedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Set only after a reported success, so the finally block marks the row only in
                // that case.
                basarili = true;
                MessageBox.Show(this,
                    (taslak.Length > 0
                        ? "Soru ve hazırladığınız taslak mağaza sahibine iletildi."
                        : "Soru mağaza sahibine iletildi. Taslak göndermediğiniz için cevabı kendisi yazacak.")
                    + Environment.NewLine + Environment.NewLine +
                    "Sahip telefonundan onayladığında cevap PazarApi üzerinden " + kaynak.GorunenAd +
                    " tarafına gönderilecek. Bunun için PazarApi'nin açık olması gerekiyor; " +
                    "kapalıysa cevap onaylanmış olarak bekler.",
                    "Mağaza Sahibine İletildi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                if (!IsDisposed)
                {
                    lblDurum.Text = "Durduruldu; soru gönderilmedi.";
                }
            }
            catch (OperationCanceledException)
            {
                // Any cancellation not requested by the user is treated as a timeout. The forward
                // may already have happened, so the user is told to check the owner column.
                if (!IsDisposed)
                {
                    lblDurum.Text = "Zaman aşımı: merkez yanıt vermedi. Soru gitmiş olabilir; " +
                        "listeyi yenileyip \"Mağaza sahibine\" sütununa bakın.";
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    lblDurum.Text = "Gönderilemedi: " + ex.Message;
                    MessageBox.Show(this, "Gönderilemedi: " + ex.Message, "Hata", MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            finally
            {
                // The send time, taken from the local clock, is written into the row only on
                // success, with the window open and the same row still selected.
                if (basarili && !IsDisposed && AyniSatirSecili(anahtar))
                {
                    SahibineGonderildiYaz(drv.Row, DateTime.Now);
                }
                DigerIsBitir();
            }
        }

        /// <summary>Listede yüklü mağaza kaydı; bulunamazsa null.</summary>
        private SoruMagazasi OnbellektenMagaza(string pazaryeri, string magazaId)
        {
            // The first store whose marketplace and id both match, ignoring case, is returned.
            // List.Find returns null when none matches.
            return _digerMagazalar.Find(delegate (SoruMagazasi m)
            {
                return string.Equals(m.Pazaryeri, pazaryeri, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(m.MagazaId, magazaId, StringComparison.OrdinalIgnoreCase);
            });
        }
    }
}
