/*
 * Shows customer questions from the marketplace sources in PazaryeriSoruKaynaklari in a grid,
 * filtered by the chosen source and a waiting-only checkbox, and lets the user either pull fresh
 * questions from every store of those sources or forward one selected question to the store owner.
 * Listele rebuilds the grid from PazaryeriSorularDb and puts each ListeSatiri in its row's Tag,
 * which SeciliyiGoster and SahibeGonderAsync read back from the current row. CekAsync and
 * SahibeGonderAsync share the _iptal token source and the _calisiyor flag set through
 * CalisiyorYap, so only one of them runs at a time, and the Stop button or closing the form
 * cancels the active one. Both finish by calling Listele so the grid shows what they wrote to the
 * database.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Diğer pazaryerlerinden gelen müşteri soruları — mağaza sahibinin telefonundan
    /// cevap vermesi için iletme ekranı.
    /// </summary>
    public class Pazaryeri_sorulari : Form
    {
        /// <summary>
        /// Index 0 is the "Tümü" entry and index n is PazaryeriSoruKaynaklari.Hepsi[n-1];
        /// SeciliKaynak relies on this one-place offset.
        /// </summary>
        private ComboBox cmbPazaryeri;
        private CheckBox chkYalnizBekleyen, chkTaslak;
        private Button btnCek, btnGonder, btnDurdur;
        private DataGridView dgv;
        private TextBox txtSoru;
        private Label lblDurum, lblBilgi;
        /// <summary>
        /// Replaced with a new instance at the start of each fetch or send; the Stop button and
        /// FormClosing cancel whichever instance is current.
        /// </summary>
        private CancellationTokenSource _iptal;
        /// <summary>
        /// Re-entry guard shared by CekAsync and SahibeGonderAsync; only CalisiyorYap changes it.
        /// </summary>
        private bool _calisiyor;

        /// <summary>
        /// Column names are used both when the columns are created and when cells are looked up by
        /// name, as the wait-time colouring does with S_BEKLEME.
        /// </summary>
        private const string S_PAZARYERI = "pazaryeri", S_MAGAZA = "magaza", S_TARIH = "tarih", S_BEKLEME = "bekleme", S_URUN = "urun", S_SORU = "soru",
                             S_TUR = "tur", S_DURUM = "durum", S_SAHIBINE = "sahibine";

        public Pazaryeri_sorulari()
        {
            Text = "Diğer Pazaryeri Soruları";
            StartPosition = FormStartPosition.CenterParent;
            Width = 1240; Height = 700;
            MinimumSize = new System.Drawing.Size(980, 540);
            ArayuzKur();

            // The first listing waits for Shown, so the database is read only after the window and
            // its controls exist.
            Shown += (s, e) => Listele();
            // Cancels a running fetch or send on close; any exception from Cancel is swallowed so
            // closing is never blocked.
            FormClosing += (s, e) => { try { _iptal?.Cancel(); } catch { } };
        }

        private void ArayuzKur()
        {
            // Read-only with single full-row selection, so CurrentRow is the one question the text
            // box and the send button act on.
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false,
                BackgroundColor = System.Drawing.Color.White
            };
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = S_PAZARYERI, HeaderText = "Pazaryeri", FillWeight = 60 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = S_MAGAZA, HeaderText = "Mağaza", FillWeight = 90 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = S_TARIH, HeaderText = "Tarih", FillWeight = 75 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = S_BEKLEME, HeaderText = "Bekleme", FillWeight = 50 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = S_URUN, HeaderText = "Ürün", FillWeight = 150 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = S_SORU, HeaderText = "Soru", FillWeight = 200 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = S_TUR, HeaderText = "Tür", FillWeight = 42 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = S_DURUM, HeaderText = "Durum", FillWeight = 60 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = S_SAHIBINE, HeaderText = "Mağaza sahibine", FillWeight = 85 });
            dgv.SelectionChanged += (s, e) => SeciliyiGoster();
            Controls.Add(dgv);

            // Shows the untruncated product and question of the selected row, which the grid shows
            // flattened to one line.
            txtSoru = new TextBox { Dock = DockStyle.Bottom, Height = 78, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = System.Drawing.Color.White };
            Controls.Add(txtSoru);

            // Docked controls are laid out in reverse order of adding, so the grid added first
            // fills whatever space the top panel, text box and status label leave; inside this
            // panel the info label added after the button row takes the top 34 pixels.
            Panel ust = new Panel { Dock = DockStyle.Top, Height = 96 };
            lblBilgi = new Label
            {
                Dock = DockStyle.Top, Height = 34, AutoSize = false,
                Padding = new Padding(8, 6, 8, 0), ForeColor = System.Drawing.Color.FromArgb(90, 90, 90),
                Text = "Trendyol dışındaki pazaryerlerinden gelen sorular. Bu ekran pazaryerine cevap GÖNDERMEZ; soruyu mağaza sahibinin telefonuna iletir, cevabı sahibi onaylar."
            };
            FlowLayoutPanel satir = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
                Padding = new Padding(6, 4, 6, 0)
            };

            satir.Controls.Add(new Label { Text = "Pazaryeri:", AutoSize = true, Margin = new Padding(2, 8, 2, 0) });
            cmbPazaryeri = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(2, 4, 10, 0) };
            cmbPazaryeri.Items.Add("Tümü");
            // Sources are appended in Hepsi order, which keeps the combo index aligned with the
            // array for SeciliKaynak.
            foreach (IPazaryeriSoruKaynagi k in PazaryeriSoruKaynaklari.Hepsi) cmbPazaryeri.Items.Add(k.GorunenAd);
            cmbPazaryeri.SelectedIndex = 0;
            // Changing the source or the waiting-only box re-reads the database immediately;
            // neither contacts a marketplace.
            cmbPazaryeri.SelectedIndexChanged += (s, e) => Listele();
            satir.Controls.Add(cmbPazaryeri);

            chkYalnizBekleyen = new CheckBox { Text = "yalnız cevap bekleyenler", AutoSize = true, Checked = true, Margin = new Padding(2, 8, 14, 0) };
            chkYalnizBekleyen.CheckedChanged += (s, e) => Listele();
            satir.Controls.Add(chkYalnizBekleyen);

            btnCek = new Button { Text = "Soruları Çek", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(2, 3, 6, 0) };
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the handlers
            // need because they update controls after each await.
            btnCek.Click += async (s, e) => await CekAsync().ConfigureAwait(true);
            satir.Controls.Add(btnCek);

            // Starts disabled; CalisiyorYap enables it only while a fetch or send is running.
            btnDurdur = new Button { Text = "Durdur", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Enabled = false, Margin = new Padding(2, 3, 16, 0) };
            btnDurdur.Click += (s, e) => { try { _iptal?.Cancel(); } catch { } };
            satir.Controls.Add(btnDurdur);

            btnGonder = new Button { Text = "Mağaza Sahibine Gönder", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(2, 3, 6, 0) };
            btnGonder.Click += async (s, e) => await SahibeGonderAsync().ConfigureAwait(true);
            satir.Controls.Add(btnGonder);

            // Read only at the moment of sending, so toggling it does not re-list anything.
            chkTaslak = new CheckBox { Text = "yapay zeka taslağıyla (ücretli)", AutoSize = true, Checked = false, Margin = new Padding(2, 8, 6, 0) };
            satir.Controls.Add(chkTaslak);

            ust.Controls.Add(satir);
            ust.Controls.Add(lblBilgi);
            Controls.Add(ust);

            lblDurum = new Label { Dock = DockStyle.Bottom, Height = 24, AutoSize = false, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 8, 0), Text = "Hazır." };
            Controls.Add(lblDurum);
        }

        /// <summary>Combobox'taki seçili pazaryeri (Tümü = null).</summary>
        private IPazaryeriSoruKaynagi SeciliKaynak()
        {
            // Shifts past "Tümü": SelectedIndex 0 gives -1 and returns null (all sources), 2 gives
            // Hepsi[1]; no selection (-1) gives -2 and also null.
            int i = cmbPazaryeri.SelectedIndex - 1;
            return (i >= 0 && i < PazaryeriSoruKaynaklari.Hepsi.Length) ? PazaryeriSoruKaynaklari.Hepsi[i] : null;
        }

        private void Listele()
        {
            IPazaryeriSoruKaynagi k = SeciliKaynak();
            // A null marketplace code means no source filter; at most 1000 rows are fetched.
            var liste = PazaryeriSorularDb.Listele(k?.Pazaryeri, chkYalnizBekleyen.Checked, 1000);
            dgv.Rows.Clear();
            foreach (PazaryeriSorularDb.ListeSatiri r in liste)
            {
                PazaryeriSorusu soru = r.Soru;
                // The lookup only supplies the display name; if the stored code matches no known
                // source, the raw code is shown instead.
                IPazaryeriSoruKaynagi kaynak = PazaryeriSoruKaynaklari.Bul(soru.Pazaryeri);
                bool bekliyor = r.Durum == "BEKLIYOR";
                // Hours since the question was created, or -1 when it has no date, which leaves
                // the wait column blank and uncoloured.
                double saat = soru.OlusmaTarihi.HasValue ? (DateTime.Now - soru.OlusmaTarihi.Value).TotalHours : -1;
                string gonderim;
                // An empty send marker shows as not sent, "eski" as skipped, and any other value
                // is shown as stored.
                if (string.IsNullOrWhiteSpace(r.MobilGonderim)) gonderim = "gönderilmedi";
                else if (r.MobilGonderim == "eski") gonderim = "eski (atlandı)";
                else gonderim = r.MobilGonderim;

                // The wait column shows whole hours under 48 hours and whole days after that, e.g.
                // 30.7 hours shows "30 saat" and 50 hours shows "2 gün"; line breaks in the
                // question are replaced by spaces so each row stays one line.
                int i = dgv.Rows.Add(
                    kaynak != null ? kaynak.GorunenAd : soru.Pazaryeri,
                    string.IsNullOrWhiteSpace(soru.MagazaAdi) ? soru.MagazaId : soru.MagazaAdi,
                    soru.OlusmaTarihi.HasValue ? soru.OlusmaTarihi.Value.ToString("dd.MM.yyyy HH:mm") : "",
                    saat < 0 ? "" : (saat < 48 ? ((int)saat).ToString() + " saat" : ((int)(saat / 24)).ToString() + " gün"),
                    soru.UrunAdi,
                    (soru.SoruMetni ?? "").Replace("\r", " ").Replace("\n", " "),
                    soru.SiparisleIlgili ? "Sipariş" : "Ürün",
                    bekliyor ? "Cevap bekliyor" : "Kapandı",
                    gonderim);
                // The row keeps its database record so later handlers act on the full record
                // rather than the displayed text.
                dgv.Rows[i].Tag = r;
                // Closed questions are greyed; for waiting ones only the wait cell is coloured,
                // dark red from 20 hours and orange from 12 hours, so a 15-hour question is orange
                // and a 5-hour one keeps the default colour.
                if (!bekliyor)
                    dgv.Rows[i].DefaultCellStyle.ForeColor = System.Drawing.Color.Gray;
                else if (saat >= 20)
                    dgv.Rows[i].Cells[S_BEKLEME].Style.ForeColor = System.Drawing.Color.FromArgb(190, 0, 0);
                else if (saat >= 12)
                    dgv.Rows[i].Cells[S_BEKLEME].Style.ForeColor = System.Drawing.Color.FromArgb(200, 110, 0);
            }

            lblDurum.Text = liste.Count.ToString() + " soru listelendi" +
                (liste.Count == 0 ? " — \"Soruları Çek\" ile pazaryerlerinden alın." : ".");
            // Clearing and refilling the rows can change the current row, so the detail box is
            // refreshed explicitly.
            SeciliyiGoster();
        }

        private void SeciliyiGoster()
        {
            // CurrentRow is null when the grid is empty, which leaves the detail box blank.
            PazaryeriSorularDb.ListeSatiri r = dgv.CurrentRow?.Tag as PazaryeriSorularDb.ListeSatiri;
            txtSoru.Text = r == null ? "" : "ÜRÜN: " + r.Soru.UrunAdi + Environment.NewLine + "SORU: " + r.Soru.SoruMetni;
        }

        private void CalisiyorYap(bool calisiyor)
        {
            _calisiyor = calisiyor;
            // Fetch, send and the source combo are locked while running, so the selected source
            // cannot change mid-fetch.
            btnCek.Enabled = btnGonder.Enabled = cmbPazaryeri.Enabled = !calisiyor;
            btnDurdur.Enabled = calisiyor;
        }

        // ------------------------------------------------------------------ çek

        private async Task CekAsync()
        {
            // Ignores the click while a fetch or send is already running.
            if (_calisiyor) return;
            CalisiyorYap(true);
            _iptal = new CancellationTokenSource();
            CancellationToken ct = _iptal.Token;
            int magazaSayisi = 0, soruSayisi = 0;
            var sorunlar = new System.Collections.Generic.List<string>();
            try
            {
                IPazaryeriSoruKaynagi secili = SeciliKaynak();
                foreach (IPazaryeriSoruKaynagi kaynak in PazaryeriSoruKaynaklari.Hepsi)
                {
                    // With one source selected only that one is fetched; reference comparison
                    // works because SeciliKaynak returns the same instance held in Hepsi.
                    if (secili != null && !ReferenceEquals(secili, kaynak)) continue;
                    ct.ThrowIfCancellationRequested();

                    System.Collections.Generic.List<SoruMagazasi> magazalar;
                    try
                    {
                        // Any failure while listing one source's stores, cancellation included, is
                        // recorded and the loop moves on; a cancellation then stops the run at the
                        // next check.
                        magazalar = await kaynak.MagazalariGetirAsync(ct).ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        sorunlar.Add(kaynak.GorunenAd + ": mağaza listesi alınamadı (" + ex.Message + ")");
                        continue;
                    }

                    foreach (SoruMagazasi m in magazalar)
                    {
                        ct.ThrowIfCancellationRequested();
                        lblDurum.Text = kaynak.GorunenAd + " / " + (m?.ToString() ?? "") + ": sorular çekiliyor...";
                        // Each store is fetched and written in turn; a result that is not complete
                        // adds its error text but still counts its store and the questions it
                        // returned.
                        SoruCekimSonucu s = await PazaryeriOtomatikSoruCevap.CekVeYazAsync(kaynak, m, ct, false).ConfigureAwait(true);
                        magazaSayisi++;
                        soruSayisi += s.Sorular.Count;
                        if (!s.Tam) sorunlar.Add(kaynak.GorunenAd + " / " + (m?.ToString() ?? "") + ": " + s.Hata);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                sorunlar.Add("Durduruldu.");
            }
            catch (OperationCanceledException)
            {
                sorunlar.Add("Zaman aşımı: karşı taraf süresinde cevap vermedi.");
            }
            catch (Exception ex)
            {
                sorunlar.Add(ex.Message);
            }
            finally
            {
                // Unlocks the buttons and reloads the grid first, then overwrites the status
                // Listele set with the fetch summary; the reverse order would hide the summary.
                CalisiyorYap(false);
                Listele();
                lblDurum.Text = magazaSayisi + " mağazadan " + soruSayisi + " bekleyen soru okundu." +
                                (sorunlar.Count > 0 ? "  " + sorunlar.Count + " sorun var." : "");
            }

            // The problem list is shown after the status update, limited to its first 12 entries.
            if (sorunlar.Count > 0)
                MessageBox.Show(this, string.Join(Environment.NewLine, System.Linq.Enumerable.Take(sorunlar, 12)),
                                "Bazı mağazalar okunamadı", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        // ------------------------------------------------------------ gönder

        private async Task SahibeGonderAsync()
        {
            // Ignores the click while another operation is running.
            if (_calisiyor) return;
            PazaryeriSorularDb.ListeSatiri r = dgv.CurrentRow?.Tag as PazaryeriSorularDb.ListeSatiri;
            if (r == null)
            {
                MessageBox.Show(this, "Listeden bir soru seçin.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Returns silently when the stored marketplace code matches no known source.
            IPazaryeriSoruKaynagi kaynak = PazaryeriSoruKaynaklari.Bul(r.Soru.Pazaryeri);
            if (kaynak == null) return;

            CalisiyorYap(true);
            _iptal = new CancellationTokenSource();
            try
            {
                // Ekrandaki satır eski olabilir; otomatik döngü ya da başka bir cihaz aynı sorunun
                // durumunu çoktan değiştirmiş olabilir — güncel durumu okumadan gönderme.
                PazaryeriSorularDb.ListeSatiri ekrandaki = r;
                try
                {
                    // The database read runs on a thread-pool thread; if it returns null or
                    // throws, the row shown on screen is used.
                    PazaryeriSorularDb.ListeSatiri guncel = await Task.Run(() =>
                        PazaryeriSorularDb.SoruGetir(ekrandaki.Soru.Pazaryeri, ekrandaki.Soru.MagazaId, ekrandaki.Soru.SoruId)).ConfigureAwait(true);
                    if (guncel != null) r = guncel;
                }
                catch { /* durumu okunamadıysa ekrandaki değerle devam et */ }
                // A question no longer waiting is never forwarded.
                if (r.Durum != "BEKLIYOR")
                {
                    lblDurum.Text = "Bu soru artık cevap beklemiyor; gönderilmedi.";
                    MessageBox.Show(this, "Bu soru artık cevap beklemiyor (pazaryerinde kapanmış).", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Any non-empty send marker other than "eski" counts as already sent; the marker
                // is shown to the user as the send time and passed on to ElleGonderAsync.
                bool dahaOnceGitti = !string.IsNullOrWhiteSpace(r.MobilGonderim) && r.MobilGonderim != "eski";
                if (dahaOnceGitti && MessageBox.Show(this,
                        "Bu soru mağaza sahibine " + r.MobilGonderim + " tarihinde zaten gönderilmiş." + Environment.NewLine +
                        "Yeniden gönderilsin mi?", "Zaten gönderilmiş", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    lblDurum.Text = "Soru zaten gönderilmiş; yeniden gönderilmedi.";
                    return;
                }

                lblDurum.Text = "Mağaza anahtarı kontrol ediliyor...";
                // Fetches the access keys with the current token and checks that one covers this
                // marketplace and store; without one the question is not forwarded.
                if (!MobilKopruServisi.KapsamdaMi(await MobilKopruServisi.AnahtarlariGetirAsync(_iptal.Token).ConfigureAwait(true), kaynak.Pazaryeri, r.Soru.MagazaId))
                {
                    lblDurum.Text = "Bu mağazanın anahtarı yok; soru gönderilmedi.";
                    MessageBox.Show(this,
                        "Bu mağaza için erişim anahtarı (mağaza ya da üyelik anahtarı) yok, bu yüzden soru kimseye iletilemez." +
                        Environment.NewLine + Environment.NewLine +
                        "\"Mağaza Ayarları\" ekranından bu mağazaya anahtar üretin ya da \"Erişim Anahtarları\" ekranından tüm mağazalar için tek bir üyelik anahtarı üretip bilgileri sahibine iletin.",
                        "Anahtar yok", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Builds the store descriptor from the question itself, so sending does not need
                // the source's store list.
                var m = new SoruMagazasi { Pazaryeri = kaynak.Pazaryeri, MagazaId = r.Soru.MagazaId, MagazaAdi = r.Soru.MagazaAdi };
                bool taslakli = chkTaslak.Checked;
                // When the automatic question round is busy, the status warns that this send runs
                // after it and can be abandoned with Stop.
                lblDurum.Text = (PazaryeriOtomatikSoruCevap.Mesgul ? "Otomatik soru turu şu an çalışıyor, bitince gönderilecek (\"Durdur\" ile vazgeçebilirsiniz). " : "") +
                                (taslakli ? "Yapay zeka cevap hazırlıyor, ardından mağaza sahibine gönderilecek..." : "Mağaza sahibine gönderiliyor...");
                PazaryeriOtomatikSoruCevap.ElleGonderimSonucu s = await PazaryeriOtomatikSoruCevap.ElleGonderAsync(
                            kaynak, m, r.Soru, taslakli, dahaOnceGitti, _iptal.Token).ConfigureAwait(true);
                lblDurum.Text = s.Mesaj;
                // Only failures open a message box; success is reported in the status bar.
                if (!s.Basarili)
                    MessageBox.Show(this, s.Mesaj + Environment.NewLine + Environment.NewLine + "Ayrıntı ana sayfadaki günlükte.", "Gönderilmedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (OperationCanceledException) when (_iptal.IsCancellationRequested)
            {
                lblDurum.Text = "Durduruldu.";
            }
            catch (OperationCanceledException)
            {
                lblDurum.Text = "Gönderilemedi: zaman aşımı (karşı taraf süresinde cevap vermedi).";
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Gönderilemedi: " + ex.Message;
            }
            finally
            {
                // Early returns inside the try also come here; the status text is saved before
                // Listele overwrites it with the row count and restored afterwards, so the user
                // sees the send outcome.
                CalisiyorYap(false);
                string durum = lblDurum.Text;
                Listele();
                lblDurum.Text = durum;
            }
        }
    }
}
