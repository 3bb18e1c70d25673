/*
 * Loads store lists and the question table for the marketplace questions form, and works out the
 * "Sahibine" column for each row. TablodanDoldurAsync reads the newest ty_soru rows and the other
 * marketplaces' saved questions on a worker thread, then applies reasons with a context from
 * BaglamKur. Back on the UI thread it swaps _tablo and calls FiltreUygula. Store lists come from
 * Trendyol into _magazalar and from every IPazaryeriSoruKaynagi into _digerMagazalar, and
 * MagazaKutusunuDoldur then rebuilds the store box. Reasons are recomputed from a one-minute
 * timer, after an auto-answer round and when the settings window closes, with _sonBaglam holding
 * the latest context.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_musteri_sorulari : Form
    {
        /// <summary>
        /// Refills the template box with a placeholder at index 0, then each stored template, and
        /// selects the placeholder; exceptions are swallowed, so a failed read leaves only the
        /// items added before it with no selection made.
        /// </summary>
        private void SablonlariYukle()
        {
            try
            {
                cmbSablon.Items.Clear();
                cmbSablon.Items.Add("— seçiniz —");
                foreach (var s in TrendyolSorularDb.SablonlariOku())
                    cmbSablon.Items.Add(s);
                cmbSablon.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Fetches Trendyol stores with the global token, then rebuilds the store box;
        /// ConfigureAwait(true) keeps the label and combo updates on the UI thread. On failure
        /// _magazalar and _tyMagazalarOkundu are left as they were and only the status label shows
        /// the error.
        /// </summary>
        private async Task MagazalariYukleAsync()
        {
            try
            {
                lblDurum.Text = "Mağazalar okunuyor...";
                var mgz = new TrendyolSiparisCek();
                _magazalar = await mgz.MagazalariGetirAsync(GlobalSettings.Token).ConfigureAwait(true);
                _tyMagazalarOkundu = true;
                MagazaKutusunuDoldur();
                lblDurum.Text = _magazalar.Count + " Trendyol mağazası bulundu.";
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Trendyol mağazaları alınamadı: " + ex.Message;
            }
        }

        // Trendyol dışındaki pazaryerleri için gerçek mağaza listeleri alınır.
        // Bir pazaryerinin listesini alamamak, o pazaryerine ait kayıtlı soru
        // bilgilerini gizlememeli.
        private async Task DigerMagazalariYukleAsync()
        {
            // Every source's request is started first and awaited afterwards, so the requests run
            // concurrently; each pair keeps its source so a failure can be reported by display
            // name.
            var denemeler = new List<KeyValuePair<IPazaryeriSoruKaynagi, Task<List<SoruMagazasi>>>>();
            foreach (IPazaryeriSoruKaynagi kaynak in PazaryeriSoruKaynaklari.Hepsi)
            {
                // A source that throws while starting its request is skipped here and does not
                // appear in the list of failed marketplaces.
                try { denemeler.Add(new KeyValuePair<IPazaryeriSoruKaynagi, Task<List<SoruMagazasi>>>(kaynak, kaynak.MagazalariGetirAsync(CancellationToken.None))); }
                catch { } // Bu pazaryeri okunamazsa diğerleri sürmeli.
            }
            List<string> alinamayan = new List<string>();
            foreach (var dene in denemeler)
            {
                try
                {
                    // Tasks are awaited one by one, so a faulted task only adds its own name to
                    // alinamayan and the others still update the cache.
                    List<SoruMagazasi> magazalar = await dene.Value.ConfigureAwait(true);
                    MagazaOnbelleginiGuncelle(dene.Key, magazalar);
                }
                catch { alinamayan.Add(dene.Key.GorunenAd); }
            }
            // The form may have closed during the awaits, and its controls must not be touched
            // after that.
            if (IsDisposed) return;
            MagazaKutusunuDoldur();
            // While _calisiyor is true the status label is left alone even if some marketplaces
            // failed.
            if (alinamayan.Count > 0 && !_calisiyor)
                lblDurum.Text = "Mağaza listesi alınamayan pazaryeri: " + string.Join(", ", alinamayan)
                    + " (kayıtlı sorular yine listelenir).";
        }

        // Liste gelmediyse (null) eski mağaza listesi silinmez.
        private void MagazaOnbelleginiGuncelle(IPazaryeriSoruKaynagi kaynak, List<SoruMagazasi> liste)
        {
            if (kaynak == null || liste == null) return;
            // This marketplace's cached stores are replaced as a whole, with marketplaces matched
            // case-insensitively, so stores that are gone from the new list disappear.
            _digerMagazalar.RemoveAll(x => string.Equals(x.Pazaryeri, kaynak.Pazaryeri, StringComparison.OrdinalIgnoreCase));
            foreach (SoruMagazasi m in liste)
            {
                // Entries without a store id are dropped, because the box and the selection
                // restore match stores by id.
                if (m == null || string.IsNullOrWhiteSpace(m.MagazaId)) continue;
                // A blank marketplace is filled from the source, so the per-source filter in
                // MagazaKutusunuDoldur still finds the store.
                if (string.IsNullOrWhiteSpace(m.Pazaryeri)) m.Pazaryeri = kaynak.Pazaryeri;
                _digerMagazalar.Add(m);
            }
        }

        /// <summary>
        /// Returns null when the combo does not exist or its selection is not a PazaryeriSecenegi.
        /// </summary>
        private PazaryeriSecenegi SeciliPazaryeri() { return cmbPazaryeri == null ? null : cmbPazaryeri.SelectedItem as PazaryeriSecenegi; }

        // ---------- Mağaza kutusu ----------
        // Listeyi kurar ve önceki seçimi korur.
        private void MagazaKutusunuDoldur()
        {
            if (cmbMagaza == null) return;
            PazaryeriSecenegi ps = SeciliPazaryeri();
            // Example: an option whose Anahtar is null gives pz "", so hepsi is true and every
            // store is listed with its marketplace name in parentheses.
            string pz = ps == null ? "" : (ps.Anahtar ?? "");
            bool hepsi = pz.Length == 0; // Seçili pazaryeri yok: tüm mağazalar yan yana
            MagazaSecenegi onceki = cmbMagaza.SelectedItem as MagazaSecenegi;

            // _kutuDoluyor stays true for the whole rebuild, including the SelectedIndex change at
            // the end; the finally block resets it even when filling throws.
            _kutuDoluyor = true;
            try
            {
                // BeginUpdate and EndUpdate hold back repainting while the items are swapped.
                cmbMagaza.BeginUpdate();
                cmbMagaza.Items.Clear();
                // Index 0 is a plain string, not a MagazaSecenegi, which is why the restore loop
                // below starts at 1.
                cmbMagaza.Items.Add("Tüm mağazalar");

                // Trendyol mağazaları tablodaki kimlikle karşılaştırılır (_magazaId);
                // mağaza adı yoksa kimlik gösterilir.
                if (hepsi || pz == TY)
                    foreach (TrendyolMagazaItem m in _magazalar)
                        cmbMagaza.Items.Add(new MagazaSecenegi
                        {
                            Pazaryeri = TY,
                            MagazaId = m.SellerId,
                            Ty = m,
                            Gorunen = (m.MagazaAdi ?? m.SellerId) + (hepsi ? " (Trendyol)" : "")
                        });

                // A cached store is shown only under a source whose Pazaryeri equals its own, so
                // cached stores of a marketplace with no registered source are never listed.
                foreach (IPazaryeriSoruKaynagi kaynak in PazaryeriSoruKaynaklari.Hepsi)
                {
                    if (!hepsi && !string.Equals(pz, kaynak.Pazaryeri, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (SoruMagazasi m in _digerMagazalar)
                    {
                        if (!string.Equals(m.Pazaryeri, kaynak.Pazaryeri, StringComparison.OrdinalIgnoreCase)) continue;
                        cmbMagaza.Items.Add(new MagazaSecenegi
                        {
                            Pazaryeri = kaynak.Pazaryeri,
                            MagazaId = m.MagazaId,
                            Gorunen = m + (hepsi ? " (" + kaynak.GorunenAd + ")" : "")
                        });
                    }
                }

                // Önceki seçim listede hâlâ varsa korunur; yoksa "Tüm mağazalar"a düşülür.
                int sec = 0;
                // Example: if the previous choice was store 123 of marketplace X and it is at
                // index 3 after the rebuild, index 3 is selected; if the marketplace filter now
                // hides it, index 0 is selected.
                if (onceki != null)
                    for (int i = 1; i < cmbMagaza.Items.Count; i++)
                    {
                        MagazaSecenegi o = cmbMagaza.Items[i] as MagazaSecenegi;
                        // The marketplace is compared exactly, while the store id is compared
                        // ignoring case.
                        if (o != null && o.Pazaryeri == onceki.Pazaryeri
                            && string.Equals(o.MagazaId, onceki.MagazaId, StringComparison.OrdinalIgnoreCase)) { sec = i; break; }
                    }
                cmbMagaza.SelectedIndex = sec;
            }
            finally
            {
                cmbMagaza.EndUpdate();
                _kutuDoluyor = false;
            }
        }

        // Kayıt pazaryerini taşımıyorsa eski Trendyol verisidir: Trendyol filtresinde göster.
        private static bool TrendyolSatiriMi(DataRowView drv)
        {
            // Rows whose hidden marketplace is missing, not a string or blank count as TY rows, as
            // do rows matching TY ignoring case.
            string pz = drv == null ? null : drv["_pazaryeri"] as string;
            return string.IsNullOrWhiteSpace(pz) || string.Equals(pz, TY, StringComparison.OrdinalIgnoreCase);
        }

        // Pazaryeri adı boşsa yine Trendyol'la aynı eski-veri kuralı.
        private static string PazaryeriAdi(DataRowView drv)
        {
            // Reads the visible column, not the hidden one, and shows "Trendyol" when it is blank.
            string pz = drv == null ? null : drv["Pazaryeri"] as string;
            return string.IsNullOrWhiteSpace(pz) ? "Trendyol" : pz;
        }

        /// <summary>
        /// The visible columns come first; the underscore columns hold ids, raw timestamps and
        /// reason inputs that SatirGirdisi, NedenSatiriniYaz and MagazaAnahtarlari read by name, so
        /// renaming one makes those lookups throw.
        /// </summary>
        private static DataTable TabloyuKur()
        {
            var t = new DataTable();
            t.Columns.Add("Pazaryeri", typeof(string));
            t.Columns.Add("Mağaza", typeof(string));
            t.Columns.Add("Tarih", typeof(string));
            t.Columns.Add("Bekleme", typeof(string));
            t.Columns.Add("Müşteri", typeof(string));
            t.Columns.Add("Ürün", typeof(string));
            t.Columns.Add("Soru", typeof(string));
            t.Columns.Add("Durum", typeof(string));
            t.Columns.Add("Cevabımız", typeof(string));
            t.Columns.Add("Sahibine", typeof(string));
            t.Columns.Add("_pazaryeri", typeof(string));
            t.Columns.Add("_magazaId", typeof(string));
            t.Columns.Add("_soruId", typeof(string));
            t.Columns.Add("_urunKodu", typeof(string));
            t.Columns.Add("_webUrl", typeof(string));
            t.Columns.Add("_soruTam", typeof(string));
            t.Columns.Add("_resimUrl", typeof(string));
            // _saat is the only double column, so values stored in it must be numeric.
            t.Columns.Add("_saat", typeof(double));
            t.Columns.Add("_arama", typeof(string));
            t.Columns.Add("_siparis", typeof(bool));
            t.Columns.Add("_mobil", typeof(string));
            t.Columns.Add("_neden", typeof(string));
            t.Columns.Add("_sonDeneme", typeof(string));
            t.Columns.Add("_sonHata", typeof(string));
            t.Columns.Add("_deneme", typeof(int));
            t.Columns.Add("_grup", typeof(string));
            // _tarihBilinmiyor is an int and is read through HucreSayi, which turns null or bad
            // values into 0.
            t.Columns.Add("_tarihBilinmiyor", typeof(int));
            t.Columns.Add("_olusmaHam", typeof(string));
            t.Columns.Add("_sonCevapHam", typeof(string));
            t.Columns.Add("_durumHam", typeof(string));
            t.Columns.Add("_gorulme", typeof(string));
            t.Columns.Add("_acikDogrulandi", typeof(string));
            t.Columns.Add("_ipucu", typeof(string));
            t.Columns.Add("_nedenKod", typeof(string));
            return t;
        }

        private static string TarihHam(DateTime? t)
        {
            // Uses an invariant, sortable format that HucreTarih can read back later; a missing
            // value stays null, not an empty string.
            return t.HasValue ? t.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : null;
        }

        private async Task TablodanDoldurAsync()
        {
            string tyHata = null;
            string pzHata = null;
            // These locals are captured by the worker lambda and copied into fields only after the
            // await, so the form's fields are written on the UI thread.
            bool tySinifsiz = _tySinifsiz;
            // A single timestamp goes into the reason context and into _veriZamani, so the reasons
            // and the data time agree.
            DateTime veriZamani = DateTime.Now;
            SahibineNedeni.Baglam baglam = null;
            DataTable t = await Task.Run(() =>
            {
                DataTable tablo = TabloyuKur();
                try
                {
                    using (var cn = new SQLiteConnection(TrendyolSorularDb.Baglanti))
                    {
                        cn.Open();
                        // Only the 5000 newest rows by olusma_tarihi are read.
                        using (var cmd = new SQLiteCommand(
                            "SELECT * FROM ty_soru ORDER BY olusma_tarihi DESC LIMIT 5000;", cn))
                        using (SQLiteDataReader dr = cmd.ExecuteReader())
                        {
                            // The set of column names is passed to SatirEkle and is used to tell
                            // whether mobil_grup exists.
                            HashSet<string> sutunlar = SutunAdlari(dr);
                            // mobil_grup sütunu yoksa Trendyol satırları sınıfsız sayılır.
                            tySinifsiz = !sutunlar.Contains("mobil_grup");
                            while (dr.Read()) SatirEkle(tablo, dr, sutunlar);
                        }
                    }
                }
                catch (Exception ex) { tyHata = ex.Message; }
                // Diğer pazaryerlerinin kayıtlı soruları ayrı tablodan eklenir.
                try
                {
                    // Errors here go to pzHata, separately from tyHata, so the TY rows already
                    // added stay in the table.
                    foreach (PazaryeriSorularDb.ListeSatiri s in PazaryeriSorularDb.Listele(null, false, 5000))
                        DigerSatirEkle(tablo, s);
                }
                catch (Exception ex) { pzHata = ex.Message; }
                // Mağaza sahibine nedenleri de UI thread'inde değil burada hesaplanır.
                try
                {
                    // If building the context or applying reasons throws, the table is still
                    // returned, only without reasons, and the error is logged.
                    baglam = BaglamKur(tySinifsiz, veriZamani);
                    NedenleriUygula(tablo, baglam, null);
                }
                catch (Exception ex)
                {
                    // The log call has its own try so a logging failure cannot escape the worker.
                    try { GelistiriciGunlugu.Yaz("[EKRAN] Mağaza sahibine nedenleri hesaplanamadı: " + ex.Message); } catch { }
                }
                return tablo;
            }).ConfigureAwait(true);
            // The form may have been closed while the worker ran.
            if (IsDisposed) return;
            _tySinifsiz = tySinifsiz;
            // A null context keeps the previous _sonBaglam, so later row refreshes still have one.
            if (baglam != null) _sonBaglam = baglam;
            _sonNedenImzasi = null; // Bir sonraki sayaç turu kesin hesaplasın
            // The table is replaced as a whole, and FiltreUygula then rebuilds the view from it.
            _tablo = t;
            _veriZamani = veriZamani; // Hesaptaki veri zamanıyla aynı an
            FiltreUygula();
            // Only one error is shown; a TY read error takes priority over the other marketplaces'
            // error.
            if (tyHata != null) lblDurum.Text = "Kayıtlı Trendyol soruları okunamadı: " + tyHata;
            else if (pzHata != null) lblDurum.Text = "Diğer pazaryerlerinin kayıtlı soruları okunamadı: " + pzHata;
            // Yerel SQLite'tan doldurma mağazalara istek göndermez.
        }

        // Telefona gönderim damgasının ekrandaki metni.
        private static string DamgaYaz(string mobilGonderim)
        {
            // Blank means nothing was sent to the phone; "eski" and "kapandi" are markers for
            // skipped rows; any other value, such as the timestamp from SahibineGonderildiYaz, is
            // shown unchanged.
            if (string.IsNullOrWhiteSpace(mobilGonderim)) return "gönderilmedi";
            if (mobilGonderim == "eski") return "eski (atlandı)";
            if (mobilGonderim == "kapandi") return "gönderilmedi (soru kapanmıştı)";
            return mobilGonderim;
        }

        private static bool SahibindeMi(string mobilGonderim)
        {
            // Matches DamgaYaz: true exactly when DamgaYaz would return the stamp itself.
            return !string.IsNullOrWhiteSpace(mobilGonderim) && mobilGonderim != "eski" && mobilGonderim != "kapandi";
        }

        // Son anahtar listesi verilen yaştan eskiyse yeniden alınır; alındıysa true.
        private static async Task<bool> AnahtarListesiniGerekirseAlAsync(TimeSpan enFazlaYas)
        {
            DateTime alinma;
            // With TimeSpan.Zero the age check cannot pass for a list taken in the past, so a
            // fetch is forced. Returning false means either the list was fresh enough or the fetch
            // failed.
            if (MobilKopruServisi.SonAnahtarListesi(out alinma) != null && DateTime.Now - alinma < enFazlaYas) return false;
            try
            {
                // ConfigureAwait(false) is used because nothing after this point touches controls.
                await Task.Run(() => MobilKopruServisi.AnahtarListesiGetirAsync(default(CancellationToken))).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                try { GelistiriciGunlugu.Yaz("[EKRAN] Anahtar listesi alınamadı (mağaza sahibine sütunu): " + ex.Message); } catch { }
                return false;
            }
        }

        // Ayar penceresi açıkken liste yenilenmediyse şimdi alınır, nedenler tazelenir.
        private async Task AyarPenceresiKapandiAsync(DateTime acilis)
        {
            try
            {
                if (IsDisposed) return;
                DateTime alinma;
                // acilis is when the settings window opened; a list taken before that may miss
                // changes made in it, so a fetch is forced.
                if (MobilKopruServisi.SonAnahtarListesi(out alinma) == null || alinma < acilis)
                    await AnahtarListesiniGerekirseAlAsync(TimeSpan.Zero).ConfigureAwait(true);
                if (IsDisposed) return;
                await NedenleriTazeleAsync(true).ConfigureAwait(true);
            }
            catch { }
        }

        // Metin verilmezse zincirin şu anki durumu yazılır.
        private void OtoSoruDurumunuYaz(string metin)
        {
            try
            {
                if (lblOtoSoru == null || lblOtoSoru.IsDisposed) return;
                // A null text shows the chain's current status, always after a leading dash.
                lblOtoSoru.Text = "— " + (metin ?? SoruCevapZinciri.DurumMetni());
            }
            catch { }
        }

        // Arka plandaki tur bitince UI thread'inde durum ve nedenler tazelenir.
        private void OtoSoruTuruBitti()
        {
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                // Called from the background round, so the work is posted to the UI thread;
                // IsDisposed is checked again inside because the form can close before the posted
                // delegate runs.
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed) return;
                    OtoSoruDurumunuYaz(null);
                    // The refresh task is not awaited, so the posted delegate returns at once.
                    _ = NedenleriTazeleAsync(false);
                }));
            }
            catch { }
        }

        private async Task OtoSoruKutusuDegistiAsync()
        {
            // The new setting is applied first so the status text and reasons reflect it.
            SoruCevapZinciri.AcikAyarla(chkOtoSoru.Checked);
            OtoSoruDurumunuYaz(null);
            try { await NedenleriTazeleAsync(true).ConfigureAwait(true); }
            catch { }
        }

        private async Task OtoSoruSimdiCalistirAsync()
        {
            if (!chkOtoSoru.Checked)
            {
                MessageBox.Show(this, "Otomatik soru-cevap kapalı. Önce soldaki kutuyu işaretleyin.", "Otomatik soru-cevap",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The button stays disabled during the run so manual starts cannot overlap, and the
            // finally block re-enables it unless the form or button is gone.
            btnOtoSoruSimdi.Enabled = false;
            try
            {
                OtoSoruDurumunuYaz("tur elle başlatıldı, çalışıyor…");
                // The interval state is reset before the run so the manual round starts at once.
                SoruCevapZinciri.AraliklariSifirla();
                // A false result means a round was already running, as the message states.
                bool basladi = await Task.Run(() => SoruCevapZinciri.CalistirAsync()).ConfigureAwait(true);
                if (!basladi && !IsDisposed)
                    OtoSoruDurumunuYaz("tur şu an zaten çalışıyor; bitince sonucu burada görünür");
            }
            catch { }
            finally
            {
                if (!IsDisposed && btnOtoSoruSimdi != null && !btnOtoSoruSimdi.IsDisposed)
                    btnOtoSoruSimdi.Enabled = true;
            }
        }

        // Nedenler dakikada bir tazelenir.
        private void NedenSayaciniBaslat()
        {
            // Only one timer is ever created, and none once the form is disposed.
            if (_nedenSayaci != null || IsDisposed) return;
            // A Forms timer ticks on the UI thread, here every 60000 ms.
            _nedenSayaci = new System.Windows.Forms.Timer { Interval = 60000 };
            // The handler is async void, so its exceptions are caught inside; otherwise they would
            // reach the message loop.
            _nedenSayaci.Tick += async (s, e) =>
            {
                try { await NedenleriTazeleAsync(false).ConfigureAwait(true); }
                catch { }
            };
            _nedenSayaci.Start();
        }

        private static SahibineNedeni.Baglam BaglamKur(bool trendyolSinifsiz, DateTime? veriZamani)
        {
            DateTime listeZamani;
            MobilKopruServisi.AnahtarListesi liste = MobilKopruServisi.SonAnahtarListesi(out listeZamani);
            Dictionary<string, TrendyolSorularDb.MagazaAyar> ayarlar;
            // If reading the settings fails, an empty dictionary is used, so every store counts as
            // having phone forwarding on.
            try { ayarlar = TrendyolSorularDb.TumAyarlariOku(); }
            catch { ayarlar = null; }
            if (ayarlar == null)
                ayarlar = new Dictionary<string, TrendyolSorularDb.MagazaAyar>(StringComparer.OrdinalIgnoreCase);
            return new SahibineNedeni.Baglam
            {
                Simdi = DateTime.Now,
                AnaDugme = TrendyolOtomatikSoruCevap.Acik,
                Liste = liste,
                ListeZamani = listeZamani,
                SessizKesildi = MobilKopruServisi.SessizKesildi,
                // Mağazanın ayarı yoksa telefona gönderim açık sayılır.
                TelefonaGonderAcik = (pz, mg) =>
                {
                    TrendyolSorularDb.MagazaAyar ayar;
                    // Example: with no setting for the key, or a null one, the result is true; a
                    // setting with OtomatikOnayaGonder false gives false. A null key becomes "".
                    return !ayarlar.TryGetValue(PazaryeriSoruKaynaklari.AyarAnahtari(pz, mg) ?? "", out ayar)
                        || ayar == null || ayar.OtomatikOnayaGonder;
                },
                SonTurTy = SoruSiniflari.SonTurBaslangici(true),
                SonTurPz = SoruSiniflari.SonTurBaslangici(false),
                SonrakiTy = SoruSiniflari.SonrakiTur(true),
                SonrakiPz = SoruSiniflari.SonrakiTur(false),
                MagazaDurumu = SoruSiniflari.MagazaDurumuOku,
                ListePenceresiGun = PazaryeriSoruKaynaklari.ListePenceresiGun,
                TrendyolSinifsiz = trendyolSinifsiz,
                VeriZamani = veriZamani
            };
        }

        private static string Hucre(DataRow r, string sutun)
        {
            object v = r[sutun];
            // Null and DBNull both become null; anything else becomes its ToString.
            return v == null || v == DBNull.Value ? null : v.ToString();
        }

        private static int HucreSayi(DataRow r, string sutun)
        {
            object v = r[sutun];
            if (v == null || v == DBNull.Value) return 0;
            // Values that cannot be converted become 0 instead of throwing.
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        private static DateTime? HucreTarih(DataRow r, string sutun)
        {
            DateTime t;
            // Text that cannot be read as a date gives null.
            return SahibineNedeni.TarihOku(Hucre(r, sutun), out t) ? t : (DateTime?)null;
        }

        private static SahibineNedeni.Girdi SatirGirdisi(DataRow r)
        {
            string durum = (Hucre(r, "Durum") ?? "").Trim();
            string ham = Hucre(r, "_durumHam");
            // Ekranda kesinleşmiş durum ham durumun önüne geçer.
            if (durum == "Süresi doldu") ham = "UNANSWERED";
            else if (durum == "Cevap reddedildi") ham = "REJECTED";
            // Acik is true only for the "Cevap bekliyor" and "SAHİBİNDE" states.
            return new SahibineNedeni.Girdi
            {
                Pazaryeri = Hucre(r, "_pazaryeri"),
                MagazaId = Hucre(r, "_magazaId"),
                HamDurum = ham,
                Damga = Hucre(r, "_mobil"),
                Grup = Hucre(r, "_grup"),
                Neden = Hucre(r, "_neden"),
                SonDeneme = Hucre(r, "_sonDeneme"),
                SonHata = Hucre(r, "_sonHata"),
                Acik = durum == "Cevap bekliyor" || durum == "SAHİBİNDE",
                Deneme = HucreSayi(r, "_deneme"),
                TarihBilinmiyor = HucreSayi(r, "_tarihBilinmiyor"),
                Olusma = HucreTarih(r, "_olusmaHam"),
                SonCevap = HucreTarih(r, "_sonCevapHam"),
                SonGorulme = HucreTarih(r, "_gorulme"),
                AcikDogrulandi = HucreTarih(r, "_acikDogrulandi")
            };
        }

        // Değer değişmediyse hücreye dokunulmaz.
        private static void HucreYaz(DataRow r, string sutun, string deger)
        {
            // The comparison is ordinal, and skipping equal values leaves unchanged rows
            // unmodified. Null is stored as DBNull.
            if (string.Equals(Hucre(r, sutun), deger, StringComparison.Ordinal)) return;
            r[sutun] = (object)deger ?? DBNull.Value;
        }

        // Korunacak satır yeni "gonderildi" sonucuyla ezilmek üzereyse yazılmaz; o zaman true döner.
        private static bool NedenSatiriniYaz(DataRow r, SahibineNedeni.Baglam b, DataRow korunacak)
        {
            // Deleted and detached rows are skipped, since reading their cells would throw.
            if (r == null || b == null || r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached) return false;
            SahibineNedeni.Sonuc sonuc = SahibineNedeni.Hesapla(SatirGirdisi(r), b);
            if (sonuc == null) return false;
            // Example: for the protected row, a computed "gonderildi" while _nedenKod holds
            // anything else means nothing is written and true is returned.
            if (korunacak != null && ReferenceEquals(r, korunacak)
                && sonuc.Kod == "gonderildi" && Hucre(r, "_nedenKod") != "gonderildi")
                return true;
            HucreYaz(r, "Sahibine", sonuc.Kisa);
            HucreYaz(r, "_ipucu", sonuc.Ipucu);
            HucreYaz(r, "_nedenKod", sonuc.Kod);
            return false;
        }

        private static bool NedenleriUygula(DataTable t, SahibineNedeni.Baglam b, DataRow korunacak)
        {
            if (t == null || b == null) return false;
            bool korundu = false;
            foreach (DataRow r in t.Rows)
            {
                // Errors in one row are swallowed so the other rows still get reasons; the result
                // is true if any row was protected.
                try { if (NedenSatiriniYaz(r, b, korunacak)) korundu = true; }
                catch { }
            }
            return korundu;
        }

        private void NedenSatiriniTazele(DataRowView drv)
        {
            // Does nothing until a first load has produced a context.
            if (drv == null || _sonBaglam == null) return;
            try { NedenSatiriniYaz(drv.Row, _sonBaglam, null); }
            catch { }
        }

        // Satır sahibine gönderilmiş olarak damgalanır, eski neden bilgileri silinir.
        private static void SahibineGonderildiYaz(DataRow r, DateTime zaman)
        {
            if (r == null) return;
            try
            {
                // Uses the same format as TarihHam, so DamgaYaz shows this stamp and SahibindeMi
                // becomes true.
                r["_mobil"] = zaman.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                r["_grup"] = "yeni";
                r["_neden"] = DBNull.Value;
                r["_sonDeneme"] = DBNull.Value;
                r["_sonHata"] = DBNull.Value;
                r["_deneme"] = 0;
                // The context only sets Simdi; all other fields keep their defaults.
                NedenSatiriniYaz(r, new SahibineNedeni.Baglam { Simdi = zaman }, null);
            }
            catch { }
        }

        // Tablodaki mağazalar "pazaryeri|mağazaId" biçiminde, sıralı ve tekil.
        private static List<string> MagazaAnahtarlari(DataTable t)
        {
            // A case-insensitive SortedSet removes duplicates and gives a stable order, so the
            // signature does not depend on row order.
            var anahtarlar = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            if (t != null)
                foreach (DataRow r in t.Rows)
                {
                    if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached) continue;
                    string mg = (Hucre(r, "_magazaId") ?? "").Trim();
                    // Ids containing '|' are skipped because consumers split the key at its first
                    // '|'.
                    if (mg.Length == 0 || mg.IndexOf('|') >= 0) continue;
                    string pz = (Hucre(r, "_pazaryeri") ?? "").Trim().ToLowerInvariant();
                    // Example: a row with a blank marketplace and id 55 gives TY + "|55".
                    anahtarlar.Add((pz.Length == 0 ? TY : pz) + "|" + mg);
                }
            return anahtarlar.ToList();
        }

        private static string Ticks(DateTime? t)
        {
            // A missing time becomes "-" so it still takes a fixed place in the signature.
            return t.HasValue ? t.Value.Ticks.ToString(CultureInfo.InvariantCulture) : "-";
        }

        // Nedenleri etkileyen girdilerin özeti; değişmediyse yeniden hesap gerekmez.
        private static string BaglamImzasi(SahibineNedeni.Baglam b, List<string> magazalar)
        {
            var sb = new StringBuilder();
            // The three flags come first, followed by each time as ticks, with '|' between parts.
            sb.Append(b.AnaDugme ? '1' : '0').Append(b.SessizKesildi ? '1' : '0').Append(b.TrendyolSinifsiz ? '1' : '0')
              .Append('|').Append(Ticks(b.VeriZamani))
              .Append('|').Append(b.Liste == null ? "-" : b.ListeZamani.Ticks.ToString(CultureInfo.InvariantCulture))
              .Append('|').Append(Ticks(b.SonTurTy))
              .Append('|').Append(Ticks(b.SonTurPz))
              .Append('|').Append(Ticks(b.SonrakiTy))
              .Append('|').Append(Ticks(b.SonrakiPz))
              .Append('|').Append((b.Simdi.Ticks / TimeSpan.FromMinutes(5).Ticks).ToString(CultureInfo.InvariantCulture)); // beş dakikalık dilim
            foreach (string anahtar in magazalar ?? new List<string>())
            {
                int ayrac = anahtar.IndexOf('|');
                // Keys with no separator or an empty marketplace part are left out.
                if (ayrac <= 0) continue;
                string pz = anahtar.Substring(0, ayrac);
                string mg = anahtar.Substring(ayrac + 1);
                bool telefon = true;
                // If the callback throws, the store counts as phone-enabled.
                try { telefon = b.TelefonaGonderAcik == null || b.TelefonaGonderAcik(pz, mg); }
                catch { }
                SoruSiniflari.MagazaDurumu durum = null;
                try { if (b.MagazaDurumu != null) durum = b.MagazaDurumu(pz, mg); }
                catch { }
                // Each store adds its key, '+' or '-' for phone forwarding, and its status time,
                // completeness and keyless-return time if a status exists.
                sb.Append('|').Append(anahtar).Append(telefon ? '+' : '-');
                if (durum != null)
                    sb.Append(durum.Zaman.Ticks.ToString(CultureInfo.InvariantCulture))
                      .Append(durum.ListeTam == false ? 'x' : 'o')
                      .Append(Ticks(durum.AnahtarsizDondu));
            }
            return sb.ToString();
        }
    }
}
