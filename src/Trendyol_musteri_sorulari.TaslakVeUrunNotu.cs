/*
 * Drafts an answer for the selected question and edits the seller's per-product note.
 * TaslakUretAsync first asks Trendyol for the question's live status. If the question is no longer
 * open, it hands off to TyKapaliSoruyuIsleAsync, which clears the send trace, writes the status
 * into the local SQLite ty_soru row through TyYerelDurumYaz, and may close the phone copy via
 * MerkezdeKapatAsync. Otherwise it resolves the product and gathers earlier answers, page text, an
 * image observation, the seller note and optional web research into one
 * TrendyolSoruCevapAi.TaslakUretAsync call. UrunNotuDuzenleAsync opens a modal editor whose save
 * writes the note and reads it back. The _calisiyor and _urunNotuAciliyor flags stop each flow
 * from starting twice at once.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System.Data.SQLite;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Trendyol'da müşteriden gelen Ürün Sorularını listeler. İstendiğinde ürün
    /// bilgisi, önceki cevaplar, ürün sayfası, görseller, satıcı notu ve web
    /// araştırmasıyla otomatik taslak cevap üretir (TrendyolSoruCevapAi).
    /// </summary>
    public partial class Trendyol_musteri_sorulari : Form
    {
        /// <summary>
        /// Returns at once when no row is selected or a draft is already running. Each await inside
        /// the try uses ConfigureAwait(true), so the control updates after it run back on the UI
        /// thread.
        /// </summary>
        private async Task TaslakUretAsync()
        {
            // Non-Trendyol rows leave before _calisiyor is set and the buttons are disabled, so
            // that branch does none of the bookkeeping below.
            DataRowView drv = dgv.CurrentRow?.DataBoundItem as DataRowView;
            if (drv == null || _calisiyor) return;
            // Trendyol dışı satır → ayrı akış.
            if (!TrendyolSatiriMi(drv)) { await DigerTaslakUretAsync(drv); return; }
            // The row key is taken before any await. AyniSatirSecili can then tell at the end
            // whether the user moved to another row while the draft was being prepared.
            string anahtar = SatirAnahtari(drv);
            // Every exit path below, including each early return, passes through the finally
            // block, which clears this flag again.
            _calisiyor = true;
            btnTaslak.Enabled = false;
            btnCevapla.Enabled = false;
            // The old status text is restored on the failure and refusal paths. The success path
            // writes its own message instead.
            string eskiDurum = lblDurum.Text;
            Action<string> gunluk = GelistiriciGunlugu.Log;
            try
            {
                // A DBNull cell gives an empty string here, not null, which is why later checks
                // use IsNullOrWhiteSpace rather than a null test.
                string soru = drv["_soruTam"]?.ToString();
                string urunKodu = drv["_urunKodu"]?.ToString();
                string urunAdi = drv["Ürün"]?.ToString();
                string webUrl = drv["_webUrl"]?.ToString();
                string magazaId = drv["_magazaId"]?.ToString();
                string soruIdMetin = drv["_soruId"]?.ToString();
                // Sorunun kendi resmi — listede varsa ürün görsellerine eklenir.
                string tyResim = drv["_resimUrl"]?.ToString();

                // Each exit stops this preparation counter through HazirlikSayaciniDurdur with a
                // message or the old text. The finally block calls it once more with null.
                HazirlikSayaciniBaslat(HazirlaniyorMetni);

                // ÖNCE canlı durum: soru başka yerden cevaplanmış ya da kapanmış olabilir.
                TrendyolMagazaItem tyMagaza = TyMagazasi(magazaId);
                // The live check runs only when the store is found and the id parses as an
                // invariant integer. For example, "12345" is checked, while "" or a missing store
                // skips straight to drafting.
                if (tyMagaza != null && long.TryParse(soruIdMetin,
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out long soruIdSayi))
                {
                    // TyDurumOkuAsync gives null on a timeout or any error. A null reading lets
                    // drafting continue as if the question were still open.
                    var taze = await TyDurumOkuAsync(tyMagaza, soruIdSayi).ConfigureAwait(true);
                    // The form may have been closed during the network call. Returning here still
                    // runs finally, which checks IsDisposed before refreshing the form.
                    if (IsDisposed) return;
                    // Both conditions must hold: the status was actually read and it is not open.
                    // A reading that failed is never treated as closed.
                    if (taze != null && taze.Okundu && !taze.Acik)
                    {
                        HazirlikSayaciniDurdur("Cevap hazırlanmadı: soru artık cevap beklemiyor.");
                        // Sorunun mobil damgası okunur; damga bizimse soru telefondan da kaldırılır.
                        string damga = await Task.Run(() => TyMobilDamgasiOku(tyMagaza.SellerId, soruIdSayi, null)).ConfigureAwait(true);
                        // Receives the fresh reading so its status and answer text can be stored
                        // locally and shown in the row.
                        await TyKapaliSoruyuIsleAsync(drv, tyMagaza.SellerId, soruIdSayi, taze, SahibindeMi(damga)).ConfigureAwait(true);
                        if (!IsDisposed)
                            MessageBox.Show(this, KapaliSoruMetni(taze, "Trendyol") + " Cevap HAZIRLANMADI.",
                                "Cevap hazırlanmadı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }

                // Ürün çözme ağır bir iş — EKRANI DONDURMAMAK için arka planda.
                var bulunan = await Task.Run(() => TrendyolSoruCevapAi.UrunuBulKesin(urunKodu, urunAdi, "Trendyol", magazaId)).ConfigureAwait(true);
                TrendyolSoruCevapAi.UrunBilgisi urun = bulunan;

                // Mağazanın ayarı "listemizde olmayan ürüne de cevap üret" ise ürün
                // bulunamasa da cevaplanır.
                var ayar = TrendyolSorularDb.AyarOku(magazaId);
                // Drafting stops only when both hold: the product is unresolved and the store
                // setting is off. With the setting on, drafting continues with an unresolved urun.
                if (!urun.Bulundu && !ayar.ListedeYoksaUret)
                {
                    HazirlikSayaciniDurdur(eskiDurum);   // büyük etiket kalmasın
                    MessageBox.Show(
                        "Bu ürün bizim ürün listemizde bulunamadı." + Environment.NewLine + Environment.NewLine
                        + "Trendyol'daki kod: " + (urunKodu ?? "-") + Environment.NewLine
                        + "Ürün adı: " + (urunAdi ?? "-") + Environment.NewLine + Environment.NewLine
                        + "Entegre etmediğimiz bir ürün hakkında yazılacak cevap tahmine dayanır. "
                        + "Bu mağaza için cevap üretilmesini istiyorsanız \"Mağaza Ayarları\" ekranından "
                        + "\"Listemizde olmayan ürüne de cevap üret\" seçeneğini açın.", "Taslak üretilmedi",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Davranış öğrenme: bu ürüne önceden verilmiş cevaplar (en çok 5)
                List<string> oncekiler = await Task.Run(() => TrendyolSoruCevapAi.OncekiCevaplar(urun.UrunKodu, urunAdi, 5)).ConfigureAwait(true);

                // Ürün sayfası + yorumlar + ürünün mevcut soru-cevapları okunur ve taslak
                // üretilirken modele verilir (istenen bilgi orada olabilir).
                List<string> sayfadan = new List<string>();
                string sayfaMetni = null;   // ürün sayfasının soruya göre kısaltılmış metni
                string yorumMetni = null;   // yorumlar sayfasının soruya göre kısaltılmış metni
                // The page is read only when the checkbox is on and the row has a URL. WebView2 is
                // installed first if it is missing.
                if (chkSayfa.Checked && !string.IsNullOrWhiteSpace(webUrl))
                {
                    // WebView2 eksikse burada kurulur.
                    if (!WebView2Kurulum.Kurulu)
                        await WebView2Kurulum.GerekirseKurAsync(this, gunluk).ConfigureAwait(true);

                    var sayfa = await TrendyolSayfaOkuyucu.OkuAsync(webUrl, gunluk, System.Threading.CancellationToken.None, true, 12).ConfigureAwait(true);
                    // If the read fails, sayfaMetni and yorumMetni stay null and sayfadan stays
                    // empty. The draft is then built without page content.
                    if (sayfa.Basarili)
                    {
                        // Each text is shortened against the question with its own cap: 4000 for
                        // the product page, 3000 for reviews and 3000 for the existing Q&A.
                        sayfaMetni = TrendyolSayfaOkuyucu.ModeleUygunKisalt(sayfa.UrunSayfasiMetni, soru, 4000);
                        yorumMetni = TrendyolSayfaOkuyucu.ModeleUygunKisalt(sayfa.YorumSayfasiMetni, soru, 3000);
                        string ssModele = TrendyolSayfaOkuyucu.ModeleUygunKisalt(sayfa.SoruCevapMetni, soru, 3000);
                        if (!string.IsNullOrWhiteSpace(ssModele))
                        {
                            // Q&A lines are trimmed and lines of 2 characters or fewer are
                            // dropped. The loop stops after 40 kept lines, so 100 usable lines
                            // still give only 40.
                            foreach (string satir in ssModele.Split('\n'))
                            {
                                string yedirildi = satir.Trim();
                                if (yedirildi.Length > 2) sayfadan.Add(yedirildi);
                                // Sınırlı yedirim: en çok 40 satır modele gider.
                                if (sayfadan.Count >= 40) break;
                            }
                        }
                    }
                }

                // Resimdeki bilgi/metin de bilgi kaynağıdır: ürünün resimleri + sorunun
                // kendi resmi incelenir, gözlem cevaba katılır.
                string gorselGozlemi = null;
                // When the checkbox is off, gorselGozlemi stays null and goes to the model as
                // null.
                if (chkGorsel.Checked)
                {
                    // Ürünün KENDİ resimleri ÖNCE, sorunun kendi fotoğrafı SON.
                    List<string> gorselAdaylar = new List<string>();
                    // urun is used with ?. here, so a null image list just adds nothing.
                    if (urun?.Resimler != null) gorselAdaylar.AddRange(urun.Resimler);
                    if (!string.IsNullOrWhiteSpace(tyResim)) gorselAdaylar.Add(tyResim);
                    gorselGozlemi = await TrendyolSoruCevapAi.GorselleriIncelemeAsync(gorselAdaylar, soru, urunAdi, gunluk, System.Threading.CancellationToken.None, 2).ConfigureAwait(true);
                }

                // Satıcının ürüne yazdığı ek not; ürün bulunduysa KESİN eşleşen kodla okunur.
                string saticiNotu = TrendyolSoruCevapAi.UrunNotuOku(urun?.Bulundu == true ? urun.UrunKodu : urunKodu, urunAdi);

                // Web araştırması yalnız seçiliyse yapılır.
                TrendyolSoruCevapAi.ArastirmaSonucu arastirma = null;
                // Without the checkbox, arastirma is passed on as null.
                if (chkWeb.Checked)
                {
                    arastirma = await TrendyolSoruCevapAi.WebArastirmasiAsync(urun, urunAdi, urunKodu, soru, gunluk, System.Threading.CancellationToken.None).ConfigureAwait(true);
                }

                // Every gathered source goes in one call. Any of them may be null or empty
                // depending on the checkboxes and lookups above.
                var taslak = await TrendyolSoruCevapAi.TaslakUretAsync(soru, urun, oncekiler, sayfadan, arastirma, gorselGozlemi, saticiNotu, sayfaMetni, yorumMetni, gunluk, System.Threading.CancellationToken.None, null, null).ConfigureAwait(true);
                // Pencere taslak beklerken kapatılmış olabilir: boş nesneye dokunma.
                if (IsDisposed) return;
                // On failure the status is restored and taslak.Mesaj is shown. No text is written
                // to the answer box.
                if (!taslak.Basarili)
                {
                    HazirlikSayaciniDurdur(eskiDurum);
                    MessageBox.Show(this, HazirlanamadiMetni(taslak.Mesaj), "Cevap", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Taslak sonucu günlüğe yazılır.
                try { GelistiriciGunlugu.Yaz("[EKRAN-TASLAK] trendyol " + magazaId + "/" + soruIdMetin + ": " + taslak.Mesaj); } catch { }
                // The not-found warning can appear only when the store setting allowed drafting
                // for an unresolved product.
                HazirlikSayaciniDurdur("Taslak hazır; okuyup düzelttikten sonra gönderin." + (urun?.Bulundu == true ? "" : "  Ürün listemizde BULUNAMADI — cevap tahmine dayanıyor olabilir."));

                // Bu arada başka soruya geçildiyse metin o sorunun kutusuna yazılmaz, panoya alınır.
                if (AyniSatirSecili(anahtar))
                    txtCevap.Text = taslak.Metin;
                else
                {
                    // Clipboard access can throw, for example while another process holds it. That
                    // is ignored, because the text is shown in the message box anyway.
                    try { Clipboard.SetText(taslak.Metin); } catch { }
                    MessageBox.Show(this, "Taslak hazırlanırken başka bir soruya geçtiniz; metin o sorunun kutusuna YAZILMADI, panoya kopyalandı:"
                        + Environment.NewLine + Environment.NewLine + taslak.Metin,
                        "Taslak hazır", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // Marka iddiası riski: okunup düzeltilmesi ŞART — sessizce geçmesin.
                if (taslak.ElleKontrol)
                    MessageBox.Show("Bu soru MARKA/ORİJİNALLİK ile ilgili. Taslak nötr yazıldı ama göndermeden önce mutlaka okuyun: marka iddiaları Trendyol'da şikâyete ve ürün kaldırmaya yol açabiliyor.",
                        "Elle kontrol edin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                CevapDurumunuTazele();
                // ModerasyonSorunu gives null when the text is acceptable, otherwise a reason to
                // show. Either way the draft stays where it was put.
                string moderasyon = ModerasyonSorunu(taslak.Metin);
                if (moderasyon != null)
                    MessageBox.Show(
                        "Taslak hazır ama gönderime uygun değil: " + moderasyon + Environment.NewLine + Environment.NewLine
                        + "Metni düzeltip gönderebilirsiniz.", "Dikkat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Once the form is disposed, nothing is shown. The finally block still resets the
                // flag.
                if (IsDisposed) return;
                HazirlikSayaciniDurdur(eskiDurum);
                MessageBox.Show(this, HazirlanamadiMetni(ex.GetType().Name + ": " + ex.Message), "Cevap", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { HazirlikSayaciniDurdur(null); _calisiyor = false; if (!IsDisposed) CevapDurumunuTazele(); }
        }

        /// <summary>Soru satırının mağaza kimliğine göre Trendyol mağazası (API kimlik
        /// bilgileriyle). Boş kimlikte ya da bulunmazsa null.</summary>
        private TrendyolMagazaItem TyMagazasi(string magazaId)
        {
            // SellerId is matched ordinally and case-insensitively. A blank id returns null, so
            // the caller skips the live check.
            if (string.IsNullOrWhiteSpace(magazaId)) return null;
            return _magazalar.Find(x => string.Equals(x.SellerId, magazaId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Trendyol sorusunun CANLI durumunu okur. Okunamazsa null.</summary>
        private static async Task<SoruDurumOkuma> TyDurumOkuAsync(TrendyolMagazaItem m, long soruId)
        {
            // Without a store or a seller id, no request is made. The result is null, the same as
            // a failed read.
            if (m == null || string.IsNullOrWhiteSpace(m.SellerId)) return null;
            // The 45-second token source is disposed once OkuAsync finishes. A timeout surfaces as
            // an exception that the catch turns into null.
            try
            {
                // Asla asılı kalmasın: 45 sn ile sınırla.
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(45)))
                return await TrendyolSoruDurumu.OkuAsync(m.SellerId, m.ApiKey, m.ApiSecret,
                    soruId.ToString(CultureInfo.InvariantCulture), cts.Token).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // The log write has its own try, so a logging failure cannot escape the catch.
                try { GelistiriciGunlugu.Yaz("[EKRAN] Trendyol soru durumu okunamadı (" + m.SellerId + "/" + soruId + "): " + ex.Message); } catch { }
                return null;
            }
        }

        /// <summary>Kapalı bir soruda satıcıya gösterilecek açıklama: sorunun neden
        /// artık cevap beklemediği açık yazılır.</summary>
        private static string KapaliSoruMetni(SoruDurumOkuma o, string pazaryeriAdi)
        {
            // The status is trimmed and upper-cased, so " answered" matches "ANSWERED". A null
            // reading or null Durum becomes "" and falls to the default wording.
            string ham = (o?.Durum ?? "").Trim().ToUpperInvariant();
            string ne;
            switch (ham)
            {
                case "ANSWERED": ne = "başka yerden cevaplanmış"; break;
                case "UNANSWERED": ne = "cevap süresi dolmuş"; break;
                case "REPORTED": ne = "bildirilip kapatılmış"; break;
                case "REJECTED": ne = "kapatılmış"; break;
                default: ne = "başka yerden cevaplanmış ya da süresi dolmuş"; break;
            }
            return "Bu soru " + pazaryeriAdi + " tarafında artık cevap beklemiyor (" + ne + ").";
        }

        /// <summary>Sorunun yerel kaydındaki mobil gönderim damgasını okur. Değer NULL ise
        /// damga hiç basılmamıştır; kayıt yoksa ya da okunamazsa yedek döner.</summary>
        private static string TyMobilDamgasiOku(string magazaId, long soruId, string yedek)
        {
            // Any failure, such as a connection that will not open or a missing table, returns
            // yedek.
            try
            {
                using (var baglanti = new SQLiteConnection(TrendyolSorularDb.Baglanti))
                {
                    baglanti.Open();
                    using (var komut = new SQLiteCommand(
                        "SELECT mobil_gonderim FROM ty_soru WHERE magaza_id = @m AND soru_id = @s LIMIT 1;", baglanti))
                    {
                        komut.Parameters.AddWithValue("@m", magazaId ?? "");
                        komut.Parameters.AddWithValue("@s", soruId);
                        // ExecuteScalar gives null when no row matched and DBNull.Value when the
                        // row exists but the column is NULL. That gives three results: yedek,
                        // null, or the stamp text.
                        object sonuc = komut.ExecuteScalar();
                        if (sonuc == null) return yedek;              // tabloda YOK
                        return sonuc == DBNull.Value ? null : sonuc.ToString();   // NULL = hiç basılmadı
                    }
                }
            }
            catch { return yedek; }
        }

        /// <summary>Trendyol'dan okunan durumu ve cevabı yerel kayda yazar; boş değerler
        /// mevcut değeri ezmez. Veritabanı meşgulse kısa aralarla en çok 3 kez denenir.</summary>
        private static void TyYerelDurumYaz(string magazaId, long soruId, string durum, string cevap)
        {
            // When both values are blank, nothing is written. In the UPDATE, NULLIF turns an empty
            // parameter into NULL and COALESCE then keeps the stored column. So durum "ANSWERED"
            // with a null cevap changes only durum.
            if (string.IsNullOrWhiteSpace(durum) && string.IsNullOrWhiteSpace(cevap)) return;
            // Only SQLiteException is retried. A failed first attempt waits 400 ms and a failed
            // second waits 800 ms. On the third attempt the filter is false, so that exception
            // propagates, as does any other exception type immediately.
            for (int deneme = 1; ; deneme++)
            {
                try
                {
                    using (var baglanti = new SQLiteConnection(TrendyolSorularDb.Baglanti))
                    {
                        baglanti.Open();
                        using (var komut = new SQLiteCommand(@"
UPDATE ty_soru
   SET durum       = COALESCE(NULLIF(@d, ''), durum),
       cevap_metni = COALESCE(NULLIF(@c, ''), cevap_metni)
 WHERE magaza_id = @m AND soru_id = @s;", baglanti))
                        {
                            komut.Parameters.AddWithValue("@d", (durum ?? "").Trim());
                            komut.Parameters.AddWithValue("@c", (cevap ?? "").Trim());
                            komut.Parameters.AddWithValue("@m", magazaId ?? "");
                            komut.Parameters.AddWithValue("@s", soruId);
                            // When no row matches the store and question, the UPDATE changes zero
                            // rows and reports no error.
                            komut.ExecuteNonQuery();
                        }
                    }
                    return;
                }
                catch (SQLiteException) when (deneme < 3)
                {
                    System.Threading.Thread.Sleep(400 * deneme);
                }
            }
        }

        /// <summary>Artık cevap beklemeyen soruyu işler: gönderim izi silinir, durum yerel
        /// kayda yazılır, soru bizimse telefondan da kaldırılır ve satır güncellenir.</summary>
        private async Task TyKapaliSoruyuIsleAsync(DataRowView drv, string magazaId, long soruId, SoruDurumOkuma o, bool sahibinde)
        {
            // The send trace is removed first, so it is cleared even if the local write or the
            // phone close fails afterwards.
            SonucuBilinmeyenKaldir(GonderimIzAnahtari(TY, magazaId, soruId.ToString(CultureInfo.InvariantCulture)));
            string durum = o?.Durum, cevap = o?.CevapMetni;
            try
            {
                // Runs on a worker thread because the retries can sleep up to 1.2 s in total.
                // Errors are logged, so the phone close and the row update below still run.
                await Task.Run(() => TyYerelDurumYaz(magazaId, soruId, durum, cevap)).ConfigureAwait(true);
            }
            catch (Exception ex) { try { GelistiriciGunlugu.Yaz("[EKRAN] Trendyol soru durumu yerel kayda yazılamadı (" + magazaId + "/" + soruId + "): " + ex.Message); } catch { } }
            // The KapanisSonucu is discarded here. A failed phone close only leaves a log line
            // from MerkezdeKapatAsync.
            if (sahibinde)
                await MerkezdeKapatAsync(TY, magazaId, soruId.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(true);
            // A null row is accepted; then only the stored and remote state are updated.
            if (IsDisposed || drv == null) return;
            try
            {
                // The answer column is overwritten only when Trendyol returned answer text. Any
                // exception from the row, such as a detached row, is swallowed.
                if (!string.IsNullOrWhiteSpace(cevap)) drv["Cevabımız"] = TekSatir(cevap);
                drv["_saat"] = 0; drv["Bekleme"] = "";
                // A blank status shows "Kapandı". Otherwise DurumEtiketi produces the label, and
                // the raw value is kept in _durumHam.
                drv["Durum"] = string.IsNullOrWhiteSpace(durum) ? "Kapandı" : DurumEtiketi(durum);
                if (!string.IsNullOrWhiteSpace(durum)) drv["_durumHam"] = durum.Trim();
                NedenSatiriniTazele(drv);
            }
            catch { }
        }

        /// <summary>Soruyu mobil köprü üzerinden telefonda kapatır. Hata olursa günlüğe
        /// yazar ve null döner.</summary>
        private static async Task<MobilKopruServisi.KapanisSonucu> MerkezdeKapatAsync(string pazaryeri, string magazaId, string soruId)
        {
            try
            {
                // Sends a one-element list. Any exception becomes a log line and a null result.
                return await MobilKopruServisi.SorulariKapatDetayliAsync(pazaryeri, magazaId, new List<string> { soruId }, System.Threading.CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                try { GelistiriciGunlugu.Yaz("[EKRAN] Soru telefondan kaldırılamadı (" + pazaryeri + " " + magazaId + "/" + soruId + "): " + ex.Message); } catch { }
                return null;
            }
        }

        /// Bu soru telefonda kapatıldı mı?
        private static bool MerkezdeKapandi(MobilKopruServisi.KapanisSonucu k, string soruId)
        {
            // A null result, an unprocessed result or a missing list all give false. The id must
            // appear in Kapananlar exactly as passed.
            return k != null && k.Islendi && k.Kapananlar != null && k.Kapananlar.Contains(soruId);
        }

        /// Bu soru henüz yolda mı (kapatma iletildi ama telefon henüz işlemedi)?
        private static bool MerkezdeYolda(MobilKopruServisi.KapanisSonucu k, string soruId)
        {
            // Same rules as MerkezdeKapandi, but checked against Yoldakiler.
            return k != null && k.Islendi && k.Yoldakiler != null && k.Yoldakiler.Contains(soruId);
        }

        /// Metni n karakterde keser; kesilirse sonuna toplam uzunluğu ekler.
        private static string Kirp(string s, int n)
        {
            // Null or empty gives "(boş)". With 250 characters and n = 100, the result is the
            // first 100 characters plus "... [250 karakter]".
            if (string.IsNullOrEmpty(s)) return "(boş)";
            return s.Length > n ? s.Substring(0, n) + "... [" + s.Length + " karakter]" : s;
        }

        /// <summary>Seçili ürüne satıcı notu açar/düzenler: ölçü, ağırlık, kutu içeriği
        /// gibi ürün bilgisinde olmayan ayrıntılar. Not, taslak üretiminde öncelikli
        /// bilgi olarak kullanılır.</summary>
        private async Task UrunNotuDuzenleAsync()
        {
            DataRowView drv = dgv.CurrentRow?.DataBoundItem as DataRowView;
            // The flag blocks a second dialog while the first one is still resolving the product
            // in the background.
            if (drv == null || _urunNotuAciliyor) return;       // çift tıkta iki pencere açılmasın
            string urunKodu = drv["_urunKodu"]?.ToString(), urunAdi = drv["Ürün"]?.ToString();
            // Ürün çözme mağaza-bilinçli: aynı kod başka mağazada başka ürün olabilir.
            string notMagazaId = drv["_magazaId"]?.ToString();
            // Trendyol rows leave notKaynagi null. For other rows it comes from _pazaryeri, and if
            // Bul finds nothing, resolution falls back to the "Trendyol" platform name.
            var notKaynagi = TrendyolSatiriMi(drv) ? null : PazaryeriSoruKaynaklari.Bul(drv["_pazaryeri"]?.ToString());

            // Ürün çözme ağır olabilir: ARKA PLANDA yapılır; pencere çözülen ürünün
            // notuyla (bulunamazsa verilen kodun notuyla) açılır.
            string eskiDurum = lblDurum.Text;
            // These locals are assigned inside the worker lambda and read only after the await
            // completes.
            string anahtarKodu = urunKodu, mevcut = null;
            _urunNotuAciliyor = true;
            btnUrunNotu.Enabled = false;
            lblDurum.Text = "Ürün notu açılıyor...";
            try
            {
                await Task.Run(() =>
                {
                    var urun = notKaynagi == null
                        ? TrendyolSoruCevapAi.UrunuBulKesin(urunKodu, urunAdi, "Trendyol", notMagazaId)
                        : TrendyolSoruCevapAi.UrunuBulKesin(urunKodu, urunAdi, notKaynagi.KodPlatformu, notMagazaId);
                    // This is the same key rule TaslakUretAsync uses when it reads the note: the
                    // resolved code if the product is found, else the raw code. A saved note is
                    // therefore found again when drafting.
                    anahtarKodu = urun != null && urun.Bulundu ? urun.UrunKodu : urunKodu;
                    mevcut = TrendyolSoruCevapAi.UrunNotuOku(anahtarKodu, urunAdi);
                }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                try { GelistiriciGunlugu.Yaz("[EKRAN] Ürün notu için ürün okunamadı (" + urunKodu + "): " + ex.Message); } catch { }
                if (!IsDisposed)
                {
                    // The label is restored only if it still shows the opening text, so a message
                    // set meanwhile is kept.
                    if (lblDurum.Text == "Ürün notu açılıyor...") lblDurum.Text = eskiDurum;
                    MessageBox.Show(this, "Ürün bilgisi şu an okunamadı; biraz sonra yeniden deneyin.",
                        "Ürün Notu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // This return still runs the finally block, which clears the flag and refreshes
                // the buttons.
                return;
            }
            finally
            {
                _urunNotuAciliyor = false;
                if (!IsDisposed) CevapDurumunuTazele();     // düğme durumu hatada da toparlansın
            }
            if (IsDisposed) return;
            if (lblDurum.Text == "Ürün notu açılıyor...") lblDurum.Text = eskiDurum;

            // The dialog is built in code and shown modally. The using block disposes it after
            // ShowDialog returns.
            using (var f = new Form { Text = "Ürün Notu — " + urunAdi, Size = new Size(760, 420), StartPosition = FormStartPosition.CenterParent })
            {
                // Bilgilendirme metni: yüksekliği metne göre ölçülür, pencere büyüyünce yeniden ölçülür.
                var bilgi = new Label { Dock = DockStyle.Top, Height = 68, Padding = new Padding(12, 10, 12, 0), ForeColor = Color.DimGray,
                    Text = "Ürün bilgilerinde yer almayan ayrıntıları buraya yazın (ölçü, ağırlık, kutu içeriği, uyumluluk). Bu ürüne gelen her soruda öncelikli olarak kullanılır." + Environment.NewLine
                        + "Örnek: Kalınlık 4,5 cm. Kutuda 1 adet ürün ve 2 vida bulunur." };
                // Yükseklik en az 68 px kalır.
                Action etiketBoyu = () =>
                {
                    try
                    {
                        // Padding is 12 left and right and 10 on top, so 24 px is subtracted from
                        // the width, with a 100 px floor. A 20 px measured height gives 20 + 10 +
                        // 8 = 38, which is raised to 68.
                        int gen = Math.Max(100, f.ClientSize.Width - bilgi.Padding.Horizontal);
                        var olc = TextRenderer.MeasureText(bilgi.Text, bilgi.Font, new Size(gen, int.MaxValue), TextFormatFlags.WordBreak);
                        bilgi.Height = Math.Max(68, olc.Height + bilgi.Padding.Vertical + 8);
                    }
                    catch { }
                };
                // Both Resize and Shown re-measure, so the label fits on first display and after
                // each resize.
                f.Resize += (s2, e2) => etiketBoyu();
                f.Shown += (s2, e2) => etiketBoyu();
                var kutu = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 9.5f), Text = mevcut ?? "" };

                // Kaydet notu arka planda yazar ve geri okuyup doğrular; olumsuz sonuçta
                // pencere açık kalır ve yazılan metin durur.
                var btnKaydet = new Button { Text = "Kaydet", Width = 110, Height = 28, BackColor = Color.FromArgb(240, 100, 20), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(8, 0, 0, 0) };
                var btnVazgec = new Button { Text = "Vazgeç", Width = 100, Height = 28 };
                // Shared by the close handler and the click handler, so the dialog cannot be
                // closed by the user while a save is in flight.
                bool kaydediliyor = false;
                f.FormClosing += (s2, e2) =>
                {   // Kaydet sürerken kullanıcının kapatması yok sayılır.
                    // Only user-initiated closes are cancelled; closes for other reasons still go
                    // through.
                    if (kaydediliyor && e2.CloseReason == System.Windows.Forms.CloseReason.UserClosing) e2.Cancel = true;
                };
                btnKaydet.Click += async (s2, e2) =>
                {
                    if (kaydediliyor) return;    // çift tık / beklerken yeniden basma
                    string yeni = kutu.Text ?? "";
                    // Blank or whitespace-only text means delete, which changes both the
                    // verification and the messages.
                    bool sil = string.IsNullOrWhiteSpace(yeni);
                    string kaydetYazisi = btnKaydet.Text;
                    kaydediliyor = true;
                    btnKaydet.Enabled = false; btnVazgec.Enabled = false; kutu.ReadOnly = true;
                    btnKaydet.Text = "Kaydediliyor...";
                    bool tamam;
                    try
                    {
                        // The await has no ConfigureAwait, so it resumes on the UI context before
                        // the controls are touched.
                        tamam = await Task.Run(() => UrunNotuKaydetVeDogrula(anahtarKodu, urunAdi, yeni));
                    }
                    catch (Exception ex) { tamam = false; try { Opencart_Pazaryeri_Entegrasyonu.Services.GelistiriciGunlugu.Yaz("[EKRAN] Ürün notu kaydedilemedi (" + anahtarKodu + "): " + ex.Message); } catch { } }
                    finally
                    {
                        kaydediliyor = false;
                        if (!f.IsDisposed) { btnKaydet.Text = kaydetYazisi; btnKaydet.Enabled = true; btnVazgec.Enabled = true; kutu.ReadOnly = false; }
                    }
                    // The dialog may have closed for a non-user reason during the save. Nothing
                    // more is done then.
                    if (f.IsDisposed) return;
                    if (!tamam)
                    {
                        MessageBox.Show(f, (sil ? "Not silinemedi" : "Not kaydedilemedi") + ", yeniden deneyin." + Environment.NewLine + Environment.NewLine + "Yazdığınız metin pencerede duruyor.", "Ürün Notu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // The main form's status is updated only if it still exists. The dialog closes
                    // only after a verified save.
                    if (!IsDisposed) lblDurum.Text = sil ? "Ürün notu silindi." : "Ürün notu kaydedildi; bu ürünün sorularında kullanılacak.";
                    f.Close();
                };
                btnVazgec.Click += (s2, e2) => f.Close();

                // Alt bant: düğmeler sağdan sola dizilir.
                var altBant = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 8) };
                // With RightToLeft flow, the first control added sits at the far right, so Vazgeç
                // ends up right of Kaydet.
                altBant.Controls.Add(btnVazgec);
                altBant.Controls.Add(btnKaydet);

                // The Fill textbox is added before the top and bottom strips. WinForms docks
                // later-added controls first, which leaves the remaining area to the textbox.
                f.Controls.Add(kutu);
                f.Controls.Add(altBant);
                f.Controls.Add(bilgi);
                f.ShowDialog(this);
            }
        }

        /// <summary>Ürün notunu yazar ve HEMEN geri okuyup doğrular. Boş metin notu
        /// siler; o durumda silinme de doğrulanır.</summary>
        private static bool UrunNotuKaydetVeDogrula(string anahtarKodu, string urunAdi, string metin)
        {
            // The note is written and then read back at once. The return value reflects the
            // read-back, not the write call.
            TrendyolSoruCevapAi.UrunNotuYaz(anahtarKodu, urunAdi, metin);
            string sonuc = TrendyolSoruCevapAi.UrunNotuOku(anahtarKodu, urunAdi);
            // For a delete, success needs both no note on read-back and a readable table, so a
            // failing read cannot pass as a deleted note.
            if (string.IsNullOrWhiteSpace(metin))
                return sonuc == null && UrunNotuTablosuOkunabilir();
            // The read-back must equal the trimmed input ordinally. Input "  Kalınlık 4,5 cm "
            // passes only if "Kalınlık 4,5 cm" comes back.
            return sonuc != null && string.Equals(sonuc, metin.Trim(), StringComparison.Ordinal);
        }

        /// <summary>"Not yok" ile "tablo okunamıyor" ayrılsın diye ürün notu tablosunun
        /// okunabildiği boş bir sorguyla kanıtlanır; okunamazsa false.</summary>
        private static bool UrunNotuTablosuOkunabilir()
        {
            try
            {
                using (var baglanti = new SQLiteConnection(TrendyolSorularDb.Baglanti))
                {
                    baglanti.Open();
                    // WHERE 1 = 0 returns no rows but still fails if the database or the
                    // ty_urun_notu table cannot be read. Any such failure gives false.
                    using (var komut = new SQLiteCommand("SELECT COUNT(*) FROM ty_urun_notu WHERE 1 = 0;", baglanti))
                        komut.ExecuteScalar();
                }
                return true;
            }
            catch { return false; }
        }
    }
}
