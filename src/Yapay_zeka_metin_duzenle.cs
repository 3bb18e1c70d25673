/*
 * Runs a dialog in which the user asks an AI text generator for a new product name or description,
 * compares it with the current text, moves between earlier suggestions and confirms one. UretAsync
 * sends the source, the field, the brand flag, the user's request and the suggestion history to
 * DuzenlemeMetniUretAsync, drops a result that repeats an earlier one, calls UcretKesAsync for the
 * generation item, and only then adds the text to oneriler and shows it. OnaylaAsync tidies the
 * possibly edited suggestion, calls UcretKesAsync for the confirmation item, stores the text in
 * OnaylananMetin and closes with DialogResult.OK. The flags calisiyor and secili decide, through
 * KontrolleriAyarla, which controls are usable. A single CancellationTokenSource is cancelled in
 * OnFormClosing and shared by every remote call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Yapay zekâyla ürün ADI / AÇIKLAMASI oluşturma penceresi.
    /// Her başarılı oluşturma ve onaylanan metin için ayrı ücret kesilir.
    /// </summary>
    public class Yapay_zeka_metin_duzenle : Form
    {
        /// <summary>
        /// These item keys serve twice: as keys under "fiyatlar" in the price response read in
        /// OnLoad, and as the item argument of UcretKesAsync.
        /// </summary>
        public const string UretimKalemi = "qwen_urun_metin_uretim";
        public const string OnayKalemi = "qwen_urun_metin_onay";

        /// <summary>
        /// Name length limit used by the warning in OnaylaAsync and the counter in SayaclariYaz.
        /// YukseklikAyarla also reuses it as its minimum measuring width.
        /// </summary>
        private const int AdSiniri = 100;

        /// <summary>
        /// The prices are static, so a price list read by one window's OnLoad stays in effect for
        /// later windows in the same process. The value 0.01 applies until a price arrives.
        /// </summary>
        private static decimal uretimUcreti = 0.01m;
        private static decimal onayUcreti = 0.01m;

        private static readonly Color Yesil = Color.FromArgb(0, 120, 60);
        private static readonly Color Mor = Color.FromArgb(91, 70, 190);
        private static readonly Color Pasif = Color.FromArgb(190, 190, 196);

        private readonly YapayZekaUrunUretici.DuzenlemeKaynagi kaynak;
        private readonly YapayZekaUrunUretici.DuzenlenecekAlan alan;
        /// <summary>
        /// True only when the name field is being edited. It is fixed in the constructor and
        /// selects fonts, layout, texts and the single-line handling of the name.
        /// </summary>
        private readonly bool ad;
        /// <summary>
        /// Only changes the wording of the fee/info line in DugmeleriYaz.
        /// </summary>
        private readonly bool hemenKaydedilir;
        /// <summary>
        /// True while a generation or confirmation call is pending. Goes through Calisiyor so
        /// control states follow it.
        /// </summary>
        private bool calisiyor;
        /// <summary>
        /// Raised while Goster writes into txtOneri, so the TextChanged handler does not copy the
        /// displayed text back into the history.
        /// </summary>
        private bool gosteriliyor;

        /// <summary>
        /// Set only after the confirmation charge succeeds, just before closing with OK. Otherwise
        /// it stays null.
        /// </summary>
        public string OnaylananMetin { get; private set; }

        // ---------- Arayüz ----------
        private readonly TextBox txtMevcut = MetinKutusu(true);
        private readonly TextBox txtOneri = MetinKutusu(false);

        private readonly Label lblMevcutAlt = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(3, 4, 3, 3) };
        private readonly Label lblOneriAlt = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(3, 6, 8, 3) };

        private readonly Button btnOnceki = OkDugmesi("◀");
        private readonly Button btnSonraki = OkDugmesi("▶");
        private readonly Label lblOneriNo = new Label { AutoSize = true, Margin = new Padding(6, 6, 6, 3) };

        private readonly CheckBox chkMarka = new CheckBox { AutoSize = true, Margin = new Padding(3, 6, 18, 3) };
        private readonly TextBox txtIstek = new TextBox { Width = 460, MaxLength = 200, Margin = new Padding(3, 3, 3, 3) };
        private readonly Button btnUret = AnaDugme(190);
        private readonly Button btnOnayla = AnaDugme(190);
        private readonly Button btnKapat = new Button
        {
            Text = "Kapat",
            AutoSize = true,
            Height = 32,
            MinimumSize = new Size(90, 32)
        };

        private readonly Label lblAciklama = new Label
        {
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(3, 0, 3, 8)
        };

        private readonly Label lblDurum = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            Padding = new Padding(3, 4, 3, 4),
            Margin = new Padding(3, 6, 3, 3)
        };

        private readonly Label lblBilgi = new Label
        {
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(3, 6, 3, 3)
        };

        private readonly ToolTip ipucu = new ToolTip();
        /// <summary>
        /// Cancelled in OnFormClosing. Pending generation, charge and price calls then end in
        /// OperationCanceledException, which each action catches quietly.
        /// </summary>
        private readonly CancellationTokenSource iptal = new CancellationTokenSource();

        // Oluşturulan tüm önerilerin geçmişi; her oluşturmada sonuna eklenir, oklarla gezilir.
        private readonly List<string> oneriler = new List<string>();
        /// <summary>
        /// -1 means no suggestion is shown. Otherwise it is an index into oneriler, kept in range
        /// by Goster.
        /// </summary>
        private int secili = -1;

        public Yapay_zeka_metin_duzenle(YapayZekaUrunUretici.DuzenlemeKaynagi kaynak,
            YapayZekaUrunUretici.DuzenlenecekAlan alan,
            string mevcutMetin,
            bool markaCikar,
            bool hemenKaydedilir)
        {
            this.kaynak = kaynak;
            this.alan = alan;
            this.hemenKaydedilir = hemenKaydedilir;
            // This is only the starting state. The box is read again at every generation, so the
            // user can change it between attempts.
            chkMarka.Checked = markaCikar;
            ad = (alan == YapayZekaUrunUretici.DuzenlenecekAlan.Ad);

            Text = ad ? "Yapay Zekâ ile Ürün Adı Oluştur" : "Yapay Zekâ ile Ürün Açıklaması Oluştur";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1100, 760);
            MinimumSize = new Size(760, 560);
            // The window opens maximized; Size and MinimumSize apply once the user restores it.
            WindowState = FormWindowState.Maximized;
            Font = new Font("Segoe UI", 9.5f);
            if (ad)
            {
                txtMevcut.Font = new Font("Segoe UI", 12f);
                txtOneri.Font = new Font("Segoe UI", 12f);
            }

            var ana = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 7,
                Padding = new Padding(12, 10, 12, 8)
            };
            ana.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));                                /* 0 Başlık */
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));                                /* 1 Açıklama */
            // For a name the text row is fixed at 14 times the form's font height, because a name
            // is short. For a description it takes all remaining height.
            ana.RowStyles.Add(ad
                ? new RowStyle(SizeType.Absolute, (float)(Font.Height * 14))                   /* 2 iki metin — ad kısa kalır */
                : new RowStyle(SizeType.Percent, 100f));
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));                                /* 3 marka/istek */
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));                                /* 4 durum */
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));                                /* 5 düğmeler */
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));                                /* 6 ücret bilgisi */

            ana.Controls.Add(new Label
            {
                Text = ad ? "Ürün adını yapay zekâ ile yeniden oluşturun" : "Ürün açıklamasını yapay zekâ ile yeniden oluşturun",
                AutoSize = true,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Mor,
                Margin = new Padding(3, 0, 3, 4)
            }, 0, 0);

            lblAciklama.Text = "Yapay zekâya ürünün adı, açıklaması, marka ve kategori bilgisi, barkodu, renk, beden, ölçü ve garanti bilgileri, varyant seçenekleri ve ilk resmi birlikte gönderilir. Mevcut metin solda, öneri sağda görünür; öneriyi onaylamadan önce düzeltebilirsiniz.";
            ana.Controls.Add(lblAciklama, 0, 1);

            /* --- Önce mevcut, sonra öneri yan yana --- */
            var iki = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Margin = new Padding(0) };
            iki.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            iki.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            iki.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            iki.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            iki.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            iki.Controls.Add(Baslik("Mevcut", Color.DimGray), 0, 0);
            iki.Controls.Add(Baslik("Yapay zekâ önerisi", Mor), 1, 0);
            iki.Controls.Add(txtMevcut, 0, 1);
            iki.Controls.Add(txtOneri, 1, 1);
            iki.Controls.Add(lblMevcutAlt, 0, 2);
            // History strip under the suggestion column: previous arrow, position label, next
            // arrow, then the character counter.
            var gecmis = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0) };
            gecmis.Controls.Add(btnOnceki);
            gecmis.Controls.Add(lblOneriNo);
            gecmis.Controls.Add(btnSonraki);
            gecmis.Controls.Add(lblOneriAlt);
            iki.Controls.Add(gecmis, 1, 2);
            ana.Controls.Add(iki, 0, 2);

            var secenek = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 6, 0, 0) };
            chkMarka.Text = ad
                ? "Markayı çıkar (ürünün kendi markası adda geçmesin)"
                : "Markayı çıkar (ürünün kendi markası açıklamada geçmesin)";
            secenek.Controls.Add(chkMarka);
            secenek.Controls.Add(new Label { Text = "İsteğiniz (isteğe bağlı):", AutoSize = true, Margin = new Padding(3, 6, 3, 3) });
            secenek.Controls.Add(txtIstek);
            ana.Controls.Add(secenek, 0, 3);

            ana.Controls.Add(lblDurum, 0, 4);

            // RightToLeft flow puts the first added button (Kapat) at the far right, so the
            // buttons read Uret, Onayla, Kapat from left to right.
            var dugmeler = new FlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 4, 0, 0)
            };
            dugmeler.Controls.Add(btnKapat);
            dugmeler.Controls.Add(btnOnayla);
            dugmeler.Controls.Add(btnUret);
            ana.Controls.Add(dugmeler, 0, 5);
            ana.Controls.Add(lblBilgi, 0, 6);

            Controls.Add(ana);

            // Ties each button's background to its Enabled state: its colour when enabled, grey
            // when disabled.
            RenkBagla(btnUret, Mor);
            RenkBagla(btnOnayla, Yesil);
            ipucu.SetToolTip(chkMarka, "İşaretlerseniz ürünün kendi markası ve üreticisi yazılmaz. "
                + "Uyumlu olduğu cihaz ya da model (ör. «iPhone 17 Uyumlu») korunur.");
            ipucu.SetToolTip(txtIstek, "Ör. «daha kısa olsun», «kullanım alanlarını anlat», «malzemeyi öne çıkar».");
            ipucu.SetToolTip(btnOnceki, "Önceki öneri");
            ipucu.SetToolTip(btnSonraki, "Sonraki öneri");

            // Mevcut metin salt okunur ve sekmeyle odaklanmaz.
            txtMevcut.Text = Satirla(mevcutMetin);
            txtMevcut.TabStop = false;
            // User edits go straight into the history entry being shown, so moving to another
            // suggestion and back keeps the corrections. Counters are refreshed on every change.
            txtOneri.TextChanged += (s, e) =>
            {
                if (!gosteriliyor && secili >= 0) oneriler[secili] = txtOneri.Text;
                SayaclariYaz();
            };
            // Goster clamps the index, so a click past either end stays on the first or last
            // suggestion.
            btnOnceki.Click += (s, e) => Goster(secili - 1);
            btnSonraki.Click += (s, e) => Goster(secili + 1);
            // The awaited methods catch their own errors, so these async lambdas normally leave
            // nothing unhandled.
            btnUret.Click += async (s, e) => await UretAsync();
            btnOnayla.Click += async (s, e) => await OnaylaAsync();
            btnKapat.Click += (s, e) => Close();
            // Re-measures the status label when its width changes, so wrapped text keeps a fitting
            // height.
            lblDurum.SizeChanged += (s, e) => YukseklikAyarla(lblDurum);
            ana.SizeChanged += (s, e) =>
            {
                // Wraps the description label to the panel width minus padding and 10 px, never
                // below 200. Example: width 1000 with padding 24 gives 966.
                lblAciklama.MaximumSize = new Size(
                    Math.Max(200, ana.ClientSize.Width - ana.Padding.Horizontal - 10), 0);
            };

            // Initial state: controls enabled, empty read-only suggestion box with "Henüz öneri
            // yok", then button texts with the default prices.
            Calisiyor(false);
            Goster(-1);
            DugmeleriYaz();
            DurumYaz("«" + (ad ? "Ad" : "Açıklama") + " Oluştur» düğmesine basın. Beğenmezseniz yeniden oluşturabilir, önceki önerilere oklarla dönebilirsiniz.", Color.DimGray);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focuses the generate button and removes any selection, so the current text is not
            // shown fully highlighted.
            ActiveControl = btnUret;
            txtMevcut.SelectionStart = 0;
            txtMevcut.SelectionLength = 0;
        }

        /// <summary>
        /// Runs as async void, so the price request completes while the window is already visible.
        /// Any failure, including cancellation on close, keeps the current prices.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                JObject fiyat = await MerkeziVektorDeposu.BakiyeVeFiyatlarAlAsync(iptal.Token);
                JToken fiyatlar = fiyat?["fiyatlar"];
                // The window may have closed while the request was pending; in that case nothing
                // is updated.
                if (fiyatlar == null || IsDisposed) return;
                // Each price falls back to its current value when missing or unreadable, then the
                // button texts are rewritten with the new amounts.
                uretimUcreti = FiyatOku(fiyatlar[UretimKalemi], uretimUcreti);
                onayUcreti = FiyatOku(fiyatlar[OnayKalemi], onayUcreti);
                DugmeleriYaz();
            }
            catch { /* Fiyatlar alınamazsa varsayılan ücretler kalır. */ }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A close after a successful confirmation (OK) needs no question. Otherwise the user
            // is asked only while a call is running or at least one suggestion exists.
            if (DialogResult != DialogResult.OK)
            {
                /* Çalışan bir üretim ya da henüz onaylanmamış öneriler varken sessizce kapanmasın. */
                if (calisiyor || oneriler.Count > 0)
                {
                    string soru = calisiyor
                        ? "Yapay zekâ hâlâ yazıyor. Kapatırsanız bu öneri iptal edilir. Kapatılsın mı?"
                        : "Onaylamadığınız öneriler kaybolacak. Kapatılsın mı?";
                    if (MessageBox.Show(this, soru, "Kapat", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        // Answering No cancels the close and leaves the token untouched, so a
                        // running generation continues.
                        e.Cancel = true;
                        return;
                    }
                }
            }
            // Cancelling here stops pending remote calls, whose handlers then return without
            // touching the closed window.
            iptal.Cancel();
            base.OnFormClosing(e);
        }

        // ---------- Eylemler ----------

        private async System.Threading.Tasks.Task UretAsync()
        {
            // Guards against re-entry even though the button is disabled while running.
            if (calisiyor) return;
            Calisiyor(true);
            DurumYaz("Yapay zekâ ürün bilgilerini okuyup " + (ad ? "yeni bir ad" : "yeni bir açıklama") + " yazıyor… Bu genellikle 10–40 saniye sürer.", Color.DimGray);
            System.Diagnostics.Stopwatch sure = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                try
                {
                    // The current history is sent along with the request, together with the brand
                    // flag and the optional request text.
                    string metin = await YapayZekaUrunUretici.DuzenlemeMetniUretAsync(kaynak, alan, chkMarka.Checked,
                        txtIstek.Text, oneriler, iptal.Token);
                    // The window can close during the wait. The finally block checks IsDisposed
                    // too.
                    if (IsDisposed) return;

                    // Öncekilerden biriyle aynı öneri için ücret kesilmez.
                    if (oneriler.Exists(o => YapayZekaUrunUretici.AyniMetin(o, metin)))
                    {
                        DurumYaz("Yapay zekâ öncekilerden farklı bir öneri bulamadı; ücret kesilmedi. «İsteğiniz» kutusuna neyin değişmesini istediğinizi yazıp tekrar deneyebilirsiniz.", Color.DarkOrange);
                        return;
                    }

                    // The charge comes after a successful generation and before display. If it
                    // fails, the suggestion is discarded and the error shown. Cancellation is
                    // rethrown so the outer handler returns silently.
                    try
                    {
                        await MerkeziVektorDeposu.UcretKesAsync(UretimKalemi, "PazarApi", kaynak.UrunKodu ?? "",
                            ad ? "URUN_AD_OLUSTUR" : "URUN_ACIKLAMA_OLUSTUR", iptal.Token);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        if (!IsDisposed) DurumYaz("Ücret alınamadığı için öneri gösterilemedi: " + KisaHata(ex.Message), Color.Firebrick);
                        return;
                    }
                    if (IsDisposed) return;

                    // Stored in normalised form and shown as the newest entry. Example: a third
                    // suggestion gives secili 2 and "Öneri 3 / 3".
                    oneriler.Add(Satirla(metin));
                    Goster(oneriler.Count - 1);
                    // Elapsed time is rounded to whole seconds, e.g. 23.6 s shows as 24.
                    DurumYaz("Öneri hazır (" + Math.Round(sure.Elapsed.TotalSeconds) + " sn). Sağdaki metni dilediğiniz gibi düzeltebilir, beğendiyseniz «Onayla ve Kullan»a basabilirsiniz.", Yesil);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    if (!IsDisposed) DurumYaz("Öneri alınamadı, ücret kesilmedi: " + KisaHata(ex.Message), Color.Firebrick);
                    return;
                }
            }
            finally
            {
                // Runs on every exit, early returns included. The generate button text is
                // rewritten because "Oluştur" becomes "Yeniden Oluştur" once a suggestion exists.
                if (!IsDisposed)
                {
                    Calisiyor(false);
                    DugmeleriYaz();
                }
            }
        }

        private async System.Threading.Tasks.Task OnaylaAsync()
        {
            // Needs an idle window and a shown suggestion. The text comes from the box, so the
            // user's edits are what gets confirmed.
            if (calisiyor || secili < 0) return;
            string metin = (txtOneri.Text ?? "").Trim();
            if (metin.Length == 0)
            {
                DurumYaz("Onaylanacak metin boş.", Color.Firebrick);
                return;
            }

            if (ad)
            {
                /* Ad tek satıra indirilir. */
                metin = string.Join(" ", metin.Split(new[] { '\r', '\n', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
                // Over 100 characters the user must agree. Answering No returns before any charge,
                // with calisiyor still false.
                if (metin.Length > AdSiniri)
                {
                    /* Pazaryerlerinin çoğu 100 karakterden sonrasını reddediyor ya da kırpıyor; kullanıcıya sorulur. */
                    if (MessageBox.Show(this, "Ad " + metin.Length + " karakter; pazaryerlerinin çoğu en fazla " + AdSiniri
                        + " karakter kabul eder ve fazlasını kesebilir. Yine de onaylansın mı?", "Ürün Adı",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    {
                        return;
                    }
                }
            }

            Calisiyor(true);
            DurumYaz("Onaylanıyor…", Color.DimGray);
            try
            {
                // The confirmation is charged before the text is handed over. On success, setting
                // DialogResult to OK makes OnFormClosing close without asking.
                await MerkeziVektorDeposu.UcretKesAsync(OnayKalemi, "PazarApi", kaynak.UrunKodu ?? "",
                    ad ? "URUN_AD_ONAY" : "URUN_ACIKLAMA_ONAY", iptal.Token);
                if (IsDisposed) return;
                OnaylananMetin = metin;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // On failure the controls come back and the suggestion stays, so the user can
                // retry.
                if (!IsDisposed)
                {
                    DurumYaz("Onaylanamadı: " + KisaHata(ex.Message), Color.Firebrick);
                    Calisiyor(false);
                }
            }
        }

        // ---------- Geçmiş gezintisi ----------

        private void Goster(int i)
        {
            // With no suggestions the box is cleared and locked. Guarding the Text write with
            // gosteriliyor keeps the TextChanged handler from writing into the history.
            if (oneriler.Count == 0)
            {
                secili = -1;
                gosteriliyor = true;
                txtOneri.Text = "";
                gosteriliyor = false;
                txtOneri.ReadOnly = true;
            }
            else
            {
                // Clamps the index into the list. Example: with 3 suggestions, 5 becomes 2 and -1
                // becomes 0.
                secili = Math.Max(0, Math.Min(oneriler.Count - 1, i));
                gosteriliyor = true;
                txtOneri.Text = oneriler[secili];
                gosteriliyor = false;
                txtOneri.ReadOnly = calisiyor;
            }
            lblOneriNo.Text = oneriler.Count == 0 ? "Henüz öneri yok" : "Öneri " + (secili + 1) + " / " + oneriler.Count;
            // The arrows appear only when there are at least two suggestions to move between.
            btnOnceki.Visible = btnSonraki.Visible = oneriler.Count > 1;
            // KontrolleriAyarla sets ReadOnly again, so its rule decides the box's final state.
            KontrolleriAyarla();
            SayaclariYaz();
        }

        /// <summary>
        /// Counts characters after TekSatir, so line breaks and repeated spaces are not counted.
        /// For a name this matches the length OnaylaAsync checks.
        /// </summary>
        private void SayaclariYaz()
        {
            if (ad)
            {
                lblMevcutAlt.Text = TekSatir(txtMevcut.Text).Length + " / " + AdSiniri + " karakter";
                int uzunluk = TekSatir(txtOneri.Text).Length;
                lblOneriAlt.Text = secili < 0 ? "" : uzunluk + " / " + AdSiniri + " karakter";
                // The suggestion counter turns red above 100 characters. Example: 104 shows "104 /
                // 100 karakter" in red.
                lblOneriAlt.ForeColor = uzunluk > AdSiniri ? Color.Firebrick : Color.DimGray;
            }
            else
            {
                lblMevcutAlt.Text = TekSatir(txtMevcut.Text).Length + " karakter";
                lblOneriAlt.Text = secili < 0 ? "" : TekSatir(txtOneri.Text).Length + " karakter";
                lblOneriAlt.ForeColor = Color.DimGray;
            }
        }

        private void Calisiyor(bool durum)
        {
            calisiyor = durum;
            KontrolleriAyarla();
        }

        /// <summary>
        /// Enabled rules: arrows follow the position in the history. Example: secili 0 of 3
        /// disables previous and enables next. Nothing is usable while running.
        /// </summary>
        private void KontrolleriAyarla()
        {
            btnUret.Enabled = !calisiyor;
            btnOnayla.Enabled = !calisiyor && secili >= 0;
            btnOnceki.Enabled = !calisiyor && secili > 0;
            btnSonraki.Enabled = !calisiyor && secili >= 0 && secili < oneriler.Count - 1;
            chkMarka.Enabled = !calisiyor;
            txtIstek.ReadOnly = calisiyor;
            // Çalışırken ya da öneri yokken öneri kutusu düzenlenemez.
            txtOneri.ReadOnly = calisiyor || secili < 0;
        }

        /// <summary>
        /// Called at start, after prices load and after each generation. Once a suggestion exists,
        /// the generate button reads "Yeniden Oluştur".
        /// </summary>
        private void DugmeleriYaz()
        {
            string baslik = ad ? "Ad" : "Açıklama";
            btnUret.Text = (oneriler.Count == 0 ? baslik + " Oluştur" : "Yeniden Oluştur") + " (" + Tl(uretimUcreti) + ")";
            btnOnayla.Text = "Onayla ve Kullan (+" + Tl(onayUcreti) + ")";
            lblBilgi.Text = "Her oluşturma " + Tl(uretimUcreti) + "; onayladığınız metin için ayrıca " + Tl(onayUcreti)
                + " düşülür. Yapay zekâ cevap veremezse ücret kesilmez. Onaylanan " + (ad ? "ad" : "açıklama")
                + (hemenKaydedilir
                    ? " ürüne hemen kaydedilir ve kilitlenir; XML güncellemeleri onu değiştirmez."
                    : " yeni ürünün alanına yazılır; ürünü kaydettiğinizde kullanılır.");
        }

        /// <summary>
        /// Re-measures right away because the label has no AutoSize and a new message may need more
        /// lines.
        /// </summary>
        private void DurumYaz(string mesaj, Color renk)
        {
            lblDurum.Text = mesaj;
            lblDurum.ForeColor = renk;
            YukseklikAyarla(lblDurum);
        }

        private static void YukseklikAyarla(Label l)
        {
            // Measures word-wrapped text at the client width minus padding, at least 100 px.
            // Height is measured text plus vertical padding, at least 26. Example: 40 px of text
            // with padding 8 gives 48.
            int g = Math.Max(AdSiniri, l.ClientSize.Width - l.Padding.Horizontal);
            Size s = TextRenderer.MeasureText(l.Text ?? "", l.Font, new Size(g, int.MaxValue), TextFormatFlags.WordBreak);
            l.Height = Math.Max(26, s.Height + l.Padding.Vertical);
        }

        private static decimal FiyatOku(JToken deger, decimal varsayilan)
        {
            // A missing or JSON-null token keeps the fallback, a negative price becomes 0, and an
            // unconvertible value also keeps the fallback.
            if (deger == null || deger.Type == JTokenType.Null) return varsayilan;
            try { return Math.Max(0m, deger.ToObject<decimal>()); }
            catch { return varsayilan; }
        }

        private static string Satirla(string metin)
        {
            // Replacing "\r\n" with "\n" first keeps existing Windows line ends from being doubled
            // when "\n" becomes Environment.NewLine. A lone "\r" is left as is.
            return (metin ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine).Trim();
        }

        private static string TekSatir(string metin)
        {
            // Collapses all whitespace runs to single spaces and trims the ends, e.g. " a\t\tb\n"
            // becomes "a b".
            return string.Join(" ", (metin ?? "").Split(new[] { '\r', '\n', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /* ---------- Ürün penceresine eklenen «Yapay Zekâ ile Yeniden Oluştur» düğmesi ---------- */

        public static Button YenidenOlusturDugmesi()
        {
            // Factory used by other windows for the button that opens this dialog. It copies the
            // purple/grey enabled colouring of RenkBagla, with purple set as the starting colour.
            var dugme = new Button
            {
                Text = "Yapay Zekâ ile Yeniden Oluştur",
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                BackColor = Mor,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Margin = new Padding(8, 3, 3, 3),
                Padding = new Padding(8, 3, 8, 3)
            };
            dugme.FlatAppearance.BorderSize = 0;
            dugme.EnabledChanged += (s, e) => dugme.BackColor = dugme.Enabled ? Mor : Pasif;
            return dugme;
        }

        // ---------- Pencere denetimleri ----------

        private static TextBox MetinKutusu(bool salt) => new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = salt,
            BackColor = salt ? Color.FromArgb(246, 246, 249) : Color.White,
            Margin = new Padding(3, 3, 8, 3)
        };

        private static Label Baslik(string metin, Color renk) => new Label
        {
            Text = metin,
            AutoSize = true,
            ForeColor = renk,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            Margin = new Padding(3, 3, 3, 4)
        };

        /// <summary>
        /// Arrow button used for history navigation, sized to its glyph with a thin grey border.
        /// </summary>
        private static Button OkDugmesi(string metin) => new Button
        {
            Text = metin,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Symbol", 10f),
            Margin = new Padding(3, 2, 1, 2),
            Padding = new Padding(2, 0, 2, 0),
            FlatAppearance = { BorderColor = Color.FromArgb(200, 200, 206) }
        };

        /// <summary>
        /// Leaves text and colour unset: DugmeleriYaz writes the text and RenkBagla the background.
        /// </summary>
        private static Button AnaDugme(int enAz) => new Button
        {
            AutoSize = true,
            Height = 32,
            MinimumSize = new Size(enAz, 32),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Margin = new Padding(3, 3, 8, 3)
        };

        private static void RenkBagla(Button dugme, Color renk)
        {
            dugme.FlatAppearance.BorderSize = 0;
            // Called once right away so the colour matches the current Enabled state before any
            // change event fires.
            EventHandler durumSay = (s, e) => dugme.BackColor = dugme.Enabled ? renk : Pasif;
            dugme.EnabledChanged += durumSay;
            durumSay(dugme, EventArgs.Empty);
        }

        private static string KisaHata(string hata)
        {
            // Puts the message on one line and cuts it to 200 characters, keeping the status label
            // short.
            string s = (hata ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length > 200 ? s.Substring(0, 200) : s;
        }

        private static string Tl(decimal tutar)
        {
            // Turkish culture formats with a decimal comma, e.g. 0.01 becomes "0,01 TL" and 1.5
            // becomes "1,50 TL".
            return tutar.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " TL";
        }
    }
}
