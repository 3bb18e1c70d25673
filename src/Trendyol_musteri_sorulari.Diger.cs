/*
 * Sends a typed answer to a question from a marketplace other than the main one, and builds the
 * mobile app band at the bottom of the window. DigerCevapGonderAsync drives the send: it checks
 * moderation, length and store, asks for confirmation, and reserves the question's tracking key so
 * the same question cannot be sent twice at once. It then reads the live state through
 * DigerDurumOkuAsync and either hands a closed question to DigerKapaliSoruyuIsleAsync or posts the
 * answer, writes the local record, closes the phone copy and updates the grid row. Its finally
 * block releases the key and ends the job. MobilBandiOlustur is independent of this flow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Diğer pazaryerlerinin satırları için cevap gönderme ve canlı durum, ve mobil uygulama bandı.
    /// </summary>
    public partial class Trendyol_musteri_sorulari
    {
        /// <summary>Kaynağın canlı soru durumu; okunamazsa boş okuma (Okundu=false).</summary>
        private static async Task<SoruDurumOkuma> DigerDurumOkuAsync(IPazaryeriSoruKaynagi kaynak, SoruMagazasi magaza, string soruId, CancellationToken ct)
        {
            // A null reading becomes an empty one, so callers can test Okundu without a null
            // check. Cancellation from our own token is rethrown so the caller can show
            // "Durduruldu". Any other error is logged and also yields Okundu=false, which lets the
            // caller go on and send.
            try { return await kaynak.SoruDurumuOkuAsync(magaza, soruId, ct).ConfigureAwait(true) ?? new SoruDurumOkuma(); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // A failing log write is swallowed so it cannot replace the empty reading being
                // returned.
                try { GelistiriciGunlugu.Yaz("[EKRAN] " + kaynak.GorunenAd + " soru " + soruId + " durumu okunamadı: " + ex.Message); } catch { }
                return new SoruDurumOkuma();
            }
        }

        /// <summary>
        /// Pazaryerinde kapanmış soru: yerel kayıt kapandı işaretlenir, soru mağaza sahibine
        /// gitmişse telefondan da kaldırılır, satır güncellenir.
        /// </summary>
        private async Task DigerKapaliSoruyuIsleAsync(DataRowView drv, IPazaryeriSoruKaynagi kaynak, string magazaId, string soruId, bool sahibinde)
        {
            // Uses the same key that DigerCevapGonderAsync builds for its in-flight tracking, so
            // both refer to one question.
            SonucuBilinmeyenKaldir(GonderimIzAnahtari(kaynak.Pazaryeri, magazaId, soruId));
            // The database write runs on the thread pool; ConfigureAwait(true) brings control back
            // to the UI thread for the row edits below. A failure is only logged, so the remote
            // close and the row update still happen.
            try { await Task.Run(() => PazaryeriSorularDb.KapandiIsaretle(kaynak.Pazaryeri, magazaId, soruId, true)).ConfigureAwait(true); }
            catch (Exception ex) { try { GelistiriciGunlugu.Yaz("[EKRAN] " + kaynak.GorunenAd + " soru durumu yerel kayda yazılamadı (" + magazaId + "/" + soruId + "): " + ex.Message); } catch { } }
            if (sahibinde)
                await MerkezdeKapatAsync(kaynak.Pazaryeri, magazaId, soruId).ConfigureAwait(true);
            // The form may have closed during the awaits above, and a missing row has nothing to
            // update.
            if (IsDisposed || drv == null) return;
            try
            {
                // Zeroing the hours and blanking the wait text stops a closed row from looking
                // like it is still waiting. Any error while editing the row is swallowed.
                drv["_saat"] = 0; drv["Bekleme"] = "";
                drv["Durum"] = DurumEtiketi("KAPANDI");
                drv["_durumHam"] = "KAPANDI";
                NedenSatiriniTazele(drv);
            }
            catch { }
        }

        /// <summary>Yazılan cevabı Trendyol dışındaki pazaryerine gönderir.</summary>
        private async Task DigerCevapGonderAsync(DataRowView drv)
        {
            if (_calisiyor) return;
            IPazaryeriSoruKaynagi kaynak = PazaryeriSoruKaynaklari.Bul(drv["_pazaryeri"]?.ToString());
            if (kaynak == null) return;
            // The text is trimmed before the moderation and length checks, so surrounding
            // whitespace is not counted.
            string metin = (txtCevap.Text ?? "").Trim();
            string m = ModerasyonSorunu(metin, kaynak.GorunenAd);
            if (m != null)
            {
                MessageBox.Show(m, "Gönderilmedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Both bounds are inclusive: 10 and 2000 characters pass, 9 and 2001 are refused.
            if (metin.Length < 10 || metin.Length > 2000)
            {
                MessageBox.Show("Cevap 10 ile 2000 karakter arasında olmalı.", "Gönderilmedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string magazaId = drv["_magazaId"]?.ToString(), soruId = drv["_soruId"]?.ToString();
            SoruMagazasi magaza = OnbellektenMagaza(kaynak.Pazaryeri, magazaId);
            if (magaza == null)
            {
                MessageBox.Show("Bu sorunun mağazası listede yok; mağazaları yeniden yükleyin.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (MessageBox.Show("Cevap " + kaynak.GorunenAd + " tarafına gönderilecek:" + Environment.NewLine + Environment.NewLine + metin +
                                Environment.NewLine + Environment.NewLine + "Gönderilsin mi?",
                                "Cevabı Gönder", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            string izAnahtari = GonderimIzAnahtari(kaynak.Pazaryeri, magazaId, soruId);
            // Returns false when the key is already reserved, for example on a second click while
            // the first send runs. Every return after this point passes through the finally block
            // that releases the key; the earlier returns never reserved it.
            if (!YoldaIsaretle(izAnahtari))
            {
                MessageBox.Show(this, "Bu soruya cevap şu anda gönderiliyor. Sonuç kayda işlenince \"Soruları Çek\" ile listeyi yenileyin.",
                    "Gönderilmedi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The row key is captured before any await, so AyniSatirSecili can later tell whether
            // the user has moved to another row.
            string anahtar = SatirAnahtari(drv);
            CancellationToken ct = DigerIsBaslat();
            try
            {
                lblDurum.Text = "Sorunun güncel durumu okunuyor...";
                // Only a successful read that reports the question as not open stops the send. A
                // failed read has Okundu=false and the answer is still sent.
                SoruDurumOkuma once = await DigerDurumOkuAsync(kaynak, magaza, soruId, ct).ConfigureAwait(true);
                if (IsDisposed) return;
                if (once.Okundu && !once.Acik)
                {
                    await DigerKapaliSoruyuIsleAsync(drv, kaynak, magazaId, soruId, SahibindeMi(drv["_mobil"]?.ToString())).ConfigureAwait(true);
                    if (IsDisposed) return;
                    lblDurum.Text = "Cevap gönderilmedi: soru artık cevap beklemiyor.";
                    MessageBox.Show(this, KapaliSoruMetni(once, kaynak.GorunenAd) + " Cevabınız GÖNDERİLMEDİ.", "Gönderilmedi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                lblDurum.Text = kaynak.GorunenAd + " tarafına gönderiliyor...";
                // A null result means success; any other value is the error text to show.
                string hata = await kaynak.CevapGonderAsync(magaza, soruId, metin, ct).ConfigureAwait(true);
                if (hata != null)
                {
                    if (!IsDisposed) lblDurum.Text = "Gönderilemedi: " + hata;
                    MessageBox.Show(this, hata, "Gönderilemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The answer has already left by this point, so a failed local write is only
                // logged and the row is still marked closed.
                try { await Task.Run(() => PazaryeriSorularDb.CevaplandiIsaretle(kaynak.Pazaryeri, magazaId, soruId, true, metin)).ConfigureAwait(true); }
                catch (Exception ex) { try { GelistiriciGunlugu.Yaz("[EKRAN] Cevap gönderildi ama yerel kayda yazılamadı: " + ex.Message); } catch { } }
                if (SahibindeMi(drv["_mobil"]?.ToString()))
                    await MerkezdeKapatAsync(kaynak.Pazaryeri, magazaId, soruId).ConfigureAwait(true);
                if (IsDisposed) return;
                drv["Cevabımız"] = TekSatir(metin);
                drv["Durum"] = DurumEtiketi("KAPANDI");
                drv["_durumHam"] = "KAPANDI";
                drv["_saat"] = 0; drv["Bekleme"] = "";
                NedenSatiriniTazele(drv);
                // The answer box is cleared only if the same row is still selected, so text typed
                // for another question is kept.
                if (AyniSatirSecili(anahtar)) txtCevap.Clear();
                lblDurum.Text = "Cevap " + kaynak.GorunenAd + " tarafına gönderildi.";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                if (!IsDisposed) lblDurum.Text = "Durduruldu.";
            }
            catch (Exception ex)
            {
                if (!IsDisposed) lblDurum.Text = "Gönderilemedi: " + ex.Message;
            }
            finally
            {
                // Runs on every path after the key was reserved, including the early returns
                // inside try.
                YoldanKaldir(izAnahtari);
                DigerIsBitir();
            }
        }

        /// <summary>Pencerenin altındaki mobil uygulama bandı: karekod, mağaza bağlantısı ve kılavuz.</summary>
        private Control MobilBandiOlustur()
        {
            // The panel is 96 px tall and the code is drawn at 88×88 starting 94 px from the right
            // edge and 4 px from the top. That leaves 6 px on the right and 4 px below.
            var bant = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = MobilTuruncu, Padding = new Padding(8) };
            bant.Paint += (s, e) =>
            {
                // The gradient fills the whole client area on each paint, and the code is then
                // drawn over it.
                using (var firca = new System.Drawing.Drawing2D.LinearGradientBrush(bant.ClientRectangle, MobilTuruncuAcik, MobilTuruncuKoyu, 0f))
                    e.Graphics.FillRectangle(firca, bant.ClientRectangle);
                MobilKarekoduCiz(e.Graphics, new Rectangle(bant.Width - 94, 4, 88, 88));
            };
            var yazi = new Label
            {
                Text = "NormeRex Mobil: müşteri sorularını telefonunuzdan onaylayın. Soruları mağaza sahibine göndermek için uygulamayı kurun.",
                ForeColor = Color.White, BackColor = Color.Transparent, Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Location = new Point(12, 10), AutoSize = true
            };
            var btnIndir = new Button { Text = "Google Play", Location = new Point(12, 50), Width = 120, BackColor = Color.White };
            btnIndir.Click += (s, e) => MobilAdresiAc(MobilGooglePlayAdresi);
            var btnKilavuz = new Button { Text = "Kullanım Kılavuzu", Location = new Point(140, 50), Width = 140, BackColor = Color.White };
            btnKilavuz.Click += (s, e) => MobilKilavuzunuAc();
            bant.Controls.Add(yazi);
            bant.Controls.Add(btnIndir);
            bant.Controls.Add(btnKilavuz);
            // Painting depends on the panel's size, so a resize forces a repaint. Without it the
            // old gradient and code position would remain.
            bant.Resize += (s, e) => bant.Invalidate();
            return bant;
        }
    }
}
