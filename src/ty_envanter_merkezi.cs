/*
 * Loads one marketplace store's inventory, compares each product's current stock and price with
 * its target values, and sends the mismatched stock or prices back. EnvanteriCekAsync fetches the
 * data off the UI thread. TabloKur turns it into a DataTable with hidden 1/0 flag columns, and
 * FiltreUygula turns the filter choices into a DataView RowFilter over those flags; the grid, the
 * button counts and the send selection all read that view. GonderAsync sends only the visible
 * flagged rows, then SonuclariYaz writes each product's answer into the table and clears the flags
 * for values that were accepted. The barcode map _satirlar is shared by these steps under a lock,
 * and _calisiyor together with _yuklemeZamani gate every send.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using static Opencart_Pazaryeri_Entegrasyonu.Ana_form;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Trendyol mağazasında şu an ne var: mağaza seçilir, envanter çekilir, hedef stok / fiyatla
    /// karşılaştırılır ve uyuşmayanlar gönderilir. Gönderimden sonra Trendyol'un ürün bazındaki
    /// cevabı "Sonuç" sütununa yazılır. Mağazada olmayan ürünler eksik panelinden gönderilir.
    /// </summary>
    public class Ty_envanter_merkezi : Form
    {
        /// <summary>
        /// Maximum age of the loaded data for a stock or price send. GonderAsync checks it both
        /// before and after its confirmation dialog.
        /// </summary>
        private static readonly TimeSpan AzamiVeriYasi = TimeSpan.FromMinutes(10);
        /// <summary>
        /// A looser limit, used only by EksikGonderimEngeli before a missing-product send.
        /// </summary>
        private static readonly TimeSpan EksikAzamiVeriYasi = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Owning main form. Every fetch, send and result-wait in this window is delegated to its
        /// methods.
        /// </summary>
        private readonly Ana_form _anaForm;
        /// <summary>
        /// Loaded row objects keyed by barcode, case-insensitive, so lookups by grid text still
        /// match. TabloKur fills it on a worker thread and the UI thread reads it, so every access
        /// takes lock(_satirlar). With duplicate barcodes the last row wins.
        /// </summary>
        private readonly Dictionary<string, TyEnvanterSatiri> _satirlar =
            new Dictionary<string, TyEnvanterSatiri>(StringComparer.OrdinalIgnoreCase);

        // cmbFiltre'deki "NormeRex'de olup mağazada olmayanlar" seçeneğinin sırası.
        private const int EksikFiltreSirasi = 4;
        /// <summary>
        /// Missing-products panel. It shares the grid's area and is shown instead of the grid when
        /// filter index EksikFiltreSirasi is selected.
        /// </summary>
        private Eksik_urun_paneli pnlEksik;

        /// <summary>
        /// Null means nothing is loaded. GonderAsync and EksikGonderimEngeli refuse to run while it
        /// is null, and FiltreUygula only resets the buttons.
        /// </summary>
        private DataTable _tablo;
        /// <summary>
        /// Store whose data is in _tablo. It is set only after a successful load, so a failed or
        /// cancelled fetch leaves it null.
        /// </summary>
        private TyMagazaKaydi _yuklenenMagaza;
        /// <summary>
        /// A new source is created for each fetch or send. The Durdur button and closing the form
        /// cancel whichever one is current.
        /// </summary>
        private CancellationTokenSource _iptal;
        /// <summary>
        /// Set only through Mesgul. It blocks a second fetch or send and keeps the send buttons
        /// disabled.
        /// </summary>
        private bool _calisiyor;
        /// <summary>
        /// Local time of the last successful load. Both data-age limits are measured from it.
        /// </summary>
        private DateTime _yuklemeZamani;

        #region Arayüz

        private ComboBox cmbMagaza, cmbFiltre, cmbAltFiltre;
        private TextBox txtAra;
        private Button btnCek, btnDurdur, btnStok, btnFiyat, btnSonuclar;
        private Label lblDurum, lblOzet, lblNot, lblUyari;
        private DataGridView dgv;
        private RichTextBox rtbLog;
        private SplitContainer bolme;
        private TableLayoutPanel ust;
        /// <summary>
        /// Debounce timer that delays filtering while the user types in the search box.
        /// </summary>
        private System.Windows.Forms.Timer _aramaGecikmesi;

        public Ty_envanter_merkezi(Ana_form anaForm)
        {
            _anaForm = anaForm;
            ArayuzKur();
            // Table preparation runs on a pool thread. Its failures are swallowed so that the
            // store list and result count still load.
            Load += async (s, e) =>
            {
                try
                {
                    await Task.Run(TrendyolEsitlemeDb.TablolariHazirla);
                }
                catch
                {
                }
                await MagazalariYukleAsync();
                await SonucSayisiniYenileAsync();
            };
            // Cancels the running fetch or send and stops the panel's work, so no callback keeps
            // writing after the window is gone.
            FormClosed += (s, e) =>
            {
                try { _iptal?.Cancel(); } catch { }
                // Eksik panelindeki arka plan işi de form kapanınca bitsin.
                try { pnlEksik?.Durdur(); } catch { }
            };
            // Asks for confirmation only while the missing panel is sending. Any answer other than
            // Yes keeps the window open.
            FormClosing += (s, e) =>
            {
                if (pnlEksik != null && pnlEksik.Gonderiyor &&
                    MessageBox.Show(this,
                        "Mağazaya gönderim sürüyor. Pencere kapanırsa sonuçlar ekrana yazılamaz " +
                        "(pazaryerine iletilmiş ürünler geri alınmaz). Yine de kapatılsın mı?",
                        "Gönderim sürüyor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    e.Cancel = true;
                }
            };
        }

        private void ArayuzKur()
        {
            Text = "Trendyol Envanter";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1320, 820);
            MinimumSize = new Size(720, 520);

            // AutoSize + GrowAndShrink: şerit içeriğine göre kendi yüksekliğine uzar.
            ust = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Padding = new Padding(10, 8, 10, 4)
            };
            // Single full-width column; each strip row below fills it.
            ust.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var satir1 = YeniSatir();
            satir1.Controls.Add(Etiket("Mağaza:", 0));
            cmbMagaza = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340 };
            satir1.Controls.Add(cmbMagaza);
            btnCek = Dugme("Envanteri Çek", 12);
            // Handlers are async lambdas, so the UI stays responsive while EnvanteriCekAsync
            // awaits its worker tasks.
            btnCek.Click += async (s, e) => await EnvanteriCekAsync();
            satir1.Controls.Add(btnCek);
            btnDurdur = Dugme("Durdur", 6);
            btnDurdur.Enabled = false;
            // Cancels the token owned by the current operation. That operation ends in its
            // OperationCanceledException branch.
            btnDurdur.Click += (s, e) => { try { _iptal?.Cancel(); } catch { } };
            satir1.Controls.Add(btnDurdur);
            btnStok = Dugme("Stokları Güncelle", 18);
            btnStok.Enabled = false;
            // The stock and price buttons share GonderAsync, which differs only by the flag column
            // it reads.
            btnStok.Click += async (s, e) => await GonderAsync(stokMu: true);
            satir1.Controls.Add(btnStok);
            btnFiyat = Dugme("Fiyatları Güncelle", 6);
            btnFiyat.Enabled = false;
            btnFiyat.Click += async (s, e) => await GonderAsync(stokMu: false);
            satir1.Controls.Add(btnFiyat);
            lblDurum = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(14, 8, 0, 0)
            };
            satir1.Controls.Add(lblDurum);

            var satir2 = YeniSatir();
            satir2.Controls.Add(Etiket("Filtre:", 0));
            cmbFiltre = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
            // The item order is significant. Index 1 drives the sub-filter, indices 1–3 map to the
            // switch in FiltreUygula, and index 4 equals EksikFiltreSirasi.
            cmbFiltre.Items.AddRange(new object[]
            {
                "Hepsi",
                "NormeRex'ye bağlı",
                "Bağlı olmayanlar",
                "Kilitli / arşivde / kara listede",
                "NormeRex'de olup mağazada olmayanlar"
            });
            cmbFiltre.SelectedIndex = 0;
            AcilirGenislikAyarla(cmbFiltre);
            // AltFiltreDurumu runs first, so the sub-filter is reset before filtering. When it
            // changes the sub-filter index, the sub-filter's own handler also calls FiltreUygula.
            cmbFiltre.SelectedIndexChanged += (s, e) => { AltFiltreDurumu(); FiltreUygula(); };
            satir2.Controls.Add(cmbFiltre);
            cmbAltFiltre = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230, Enabled = false };
            // Indices 1–4 map to the inner switch in FiltreUygula. Index 0 adds no extra
            // condition.
            cmbAltFiltre.Items.AddRange(new object[]
            {
                "Hepsi", "Stok uyuşmazlığı", "Fiyat uyuşmazlığı", "Stoğu sıfırlanacaklar", "Güncel olanlar"
            });
            cmbAltFiltre.SelectedIndex = 0;
            cmbAltFiltre.SelectedIndexChanged += (s, e) => FiltreUygula();
            satir2.Controls.Add(cmbAltFiltre);
            satir2.Controls.Add(Etiket("Ara (barkod / kod / ad):", 16));
            txtAra = new TextBox { Width = 240 };
            // Each keystroke stops and restarts the 400 ms timer, so filtering runs once, after
            // typing pauses for 400 ms.
            _aramaGecikmesi = new System.Windows.Forms.Timer { Interval = 400 };
            _aramaGecikmesi.Tick += (s, e) =>
            {
                _aramaGecikmesi.Stop();
                FiltreUygula();
            };
            txtAra.TextChanged += (s, e) =>
            {
                _aramaGecikmesi.Stop();
                _aramaGecikmesi.Start();
            };
            satir2.Controls.Add(txtAra);
            Button btnKilavuz = KilavuzDugmesi.Olustur("envanter");
            btnKilavuz.Margin = new Padding(16, 0, 3, 0);
            satir2.Controls.Add(btnKilavuz);

            var satir3 = YeniSatir();
            btnSonuclar = Dugme("Güncelleme Sonuçları", 0);
            // Result history is opened through the main form. Nothing happens when there is no
            // main form.
            btnSonuclar.Click += (s, e) => _anaForm?.TySonucFormunuAc();
            satir3.Controls.Add(btnSonuclar);
            lblNot = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(14, 9, 0, 0),
                Text = "\"Tam Stok + Fiyat Güncelleme (karşılaştırmalı)\" çalıştırmalarının ve bu ekrandan yapılan " +
                       "gönderimlerin ürün bazında sonuçları."
            };
            satir3.Controls.Add(lblNot);

            // Stays hidden until UyariGoster sets its text.
            lblUyari = new Label
            {
                AutoSize = true,
                ForeColor = Color.Firebrick,
                Font = new Font(Font, FontStyle.Bold),
                Margin = new Padding(3, 4, 3, 0),
                Visible = false
            };
            lblOzet = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 4, 3, 4),
                Text = "Mağaza seçip \"Envanteri Çek\"e basın. Süzgeçler çekilen veri üzerinde anında çalışır; " +
                       "yeniden çekmeye gerek yoktur."
            };

            ust.Controls.Add(satir1, 0, 0);
            ust.Controls.Add(satir2, 0, 1);
            ust.Controls.Add(satir3, 0, 2);
            ust.Controls.Add(lblUyari, 0, 3);
            ust.Controls.Add(lblOzet, 0, 4);
            // Label wrap widths depend on the strip width, so they are recomputed on resize and
            // once when the window is first shown.
            ust.SizeChanged += (s, e) => EtiketGenislikleriniAyarla();
            Shown += (s, e) => EtiketGenislikleriniAyarla();
            // The grid is read-only; its contents change only through _tablo and FiltreUygula.
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
            // Colours whole rows from the Sonuç and Durum columns; see Dgv_CellFormatting.
            dgv.CellFormatting += Dgv_CellFormatting;
            rtbLog = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Color.White,
                Font = new Font("Consolas", 9F),
                DetectUrls = false
            };

            // The panel reads the loaded store's name, or an empty string when none is loaded.
            // Before sending, it asks EksikGonderimEngeli whether a send is allowed.
            pnlEksik = new Eksik_urun_paneli
            {
                Visible = false,
                PlatformAdi = "Trendyol",
                Gunluk = rtbLog,
                MagazaAdiGetir = () => _yuklenenMagaza?.Adi ?? "",
                GonderimEngeli = EksikGonderimEngeli
            };
            // The store is read when the send runs, not when the handler is wired, so the most
            // recently loaded store is used.
            pnlEksik.Gonderici = async (ted, kodlar, ilerleme, ct) =>
            {
                TyMagazaKaydi g = _yuklenenMagaza;
                return await _anaForm.TyEksikleriGonderAsync(g, ted, kodlar, rtbLog, ilerleme, ct);
            };
            // Combines the panel's busy state with _calisiyor, so fetching stays disabled while
            // either side is working.
            pnlEksik.MesgulDegisti += (mesgul) =>
            {
                btnCek.Enabled = !mesgul && !_calisiyor;
                cmbMagaza.Enabled = !mesgul && !_calisiyor;
                cmbFiltre.Enabled = !mesgul;
            };

            // Horizontal split: the grid and panel share the upper half, and the log fills the
            // lower half.
            bolme = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            bolme.Panel1.Controls.Add(dgv);
            bolme.Panel1.Controls.Add(pnlEksik);
            bolme.Panel2.Controls.Add(rtbLog);
            Shown += (s, e) =>
            {
                // Puts the splitter at 70% of the height, with a minimum of 120. The try guards
                // against an out-of-range distance on very small windows.
                try { bolme.SplitterDistance = Math.Max(120, (int)(bolme.Height * 0.7)); } catch { }
            };

            // Dolgulu (DockStyle.Fill) denetim önce eklenir: Windows Forms denetimleri ekleme
            // sırasının tersine yerleştirir, böylece Fill yalnız üstteki şeritten artan alanı kaplar.
            Controls.Add(bolme);
            Controls.Add(ust);
        }

        /// <summary>
        /// A strip row that grows to fit its content and wraps buttons onto new lines when the
        /// window is narrow.
        /// </summary>
        private static FlowLayoutPanel YeniSatir()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Margin = new Padding(0, 0, 0, 2)
            };
        }

        /// <summary>
        /// Label with a top margin of 8 so that it lines up vertically with the neighbouring
        /// buttons and boxes.
        /// </summary>
        private static Label Etiket(string metin, int solBosluk)
        {
            return new Label
            {
                Text = metin,
                AutoSize = true,
                Margin = new Padding(solBosluk, 8, 4, 0)
            };
        }

        /// <summary>
        /// Auto-sized button; solBosluk sets only the gap to its left neighbour.
        /// </summary>
        private static Button Dugme(string metin, int solBosluk)
        {
            return new Button
            {
                Text = metin,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 3, 10, 3),
                Margin = new Padding(solBosluk, 2, 0, 2),
                UseVisualStyleBackColor = true
            };
        }

        /// <summary>
        /// Width is the strip's client width minus its padding and 10, but never below 200. For
        /// example, a client width of 1300 with 20 horizontal padding gives 1270. A MaximumSize
        /// height of 0 means no height limit, so the labels wrap.
        /// </summary>
        private void EtiketGenislikleriniAyarla()
        {
            int genislik = Math.Max(200, ust.ClientSize.Width - ust.Padding.Horizontal - 10);
            lblOzet.MaximumSize = new Size(genislik, 0);
            lblUyari.MaximumSize = new Size(genislik, 0);

            // lblNot, yanındaki düğmenin genişliği düşülerek sınırlanır.
            lblNot.MaximumSize = new Size(Math.Max(200, genislik - btnSonuclar.Width - 30), 0);
        }

        // Açılır liste genişliği içerikten, ekrana sığan bir üst sınırla hesaplanır.
        internal static void AcilirGenislikAyarla(ComboBox kutu)
        {
            // Starts from the current width, so neither the box nor its list ever gets narrower
            // than it is.
            int en = kutu.Width;
            foreach (object oge in kutu.Items)
            {
                // Each item needs its text width plus room for the vertical scroll bar and 8
                // pixels of margin.
                en = Math.Max(en,
                    TextRenderer.MeasureText(oge?.ToString() ?? "", kutu.Font).Width +
                    SystemInformation.VerticalScrollBarWidth + 8);
            }
            // The drop-down list may grow to the screen's working width minus 40, but never below
            // the box's own width.
            int sinir = Math.Max(kutu.Width, Screen.FromControl(kutu).WorkingArea.Width - 40);
            kutu.DropDownWidth = Math.Min(en, sinir);
            // The closed box grows to the widest item but is capped at 560. For example, a
            // 300-pixel item with a 17-pixel scroll bar needs 325, so a 230 box becomes 325.
            kutu.Width = Math.Min(Math.Max(kutu.Width, en), 560);
        }

        /// <summary>
        /// Alt filtre yalnız "NormeRex'ye bağlı"da anlamlı — diğer seçimlerde kilitli tutulur.
        /// </summary>
        private void AltFiltreDurumu()
        {
            // Index 1 is "NormeRex'ye bağlı". These indices must stay in step with the cmbFiltre
            // item order and the switch in FiltreUygula.
            bool bagli = cmbFiltre.SelectedIndex == 1;
            // When the sub-filter is locked it is forced back to "Hepsi", so a hidden choice
            // cannot keep narrowing the view.
            cmbAltFiltre.Enabled = bagli;
            if (!bagli && cmbAltFiltre.SelectedIndex != 0)
            {
                cmbAltFiltre.SelectedIndex = 0;
            }
        }

        #endregion

        #region Yükleme

        /// <summary>
        /// Appends one line with a CRLF ending. It goes through UIThreadHelper instead of writing
        /// to rtbLog directly.
        /// </summary>
        private void Log(string satir)
        {
            UIThreadHelper.AppendTextSafe(rtbLog, satir + "\r\n");
        }

        /// <summary>
        /// Fills the store list and selects the first store. An empty result leaves no selection,
        /// so EnvanteriCekAsync asks the user to choose a store.
        /// </summary>
        private async Task MagazalariYukleAsync()
        {
            cmbMagaza.Items.Clear();
            lblDurum.Text = "Mağazalar yükleniyor...";
            try
            {
                // Task.Run with an async delegate returns the inner task's result, so magazalar is
                // the list itself.
                var magazalar = await Task.Run(() => _anaForm.TyMagazalariGetirAsync());
                // The window may have closed during the await; its controls must not be touched
                // after that.
                if (IsDisposed)
                {
                    return;
                }
                foreach (var m in magazalar)
                {
                    cmbMagaza.Items.Add(m);
                }
                if (cmbMagaza.Items.Count > 0)
                {
                    cmbMagaza.SelectedIndex = 0;
                }
                else
                {
                    Log("[UYARI] Aboneliği devam eden Trendyol mağazası bulunamadı.");
                }
                // Runs after the items are added, because the width is measured from them.
                AcilirGenislikAyarla(cmbMagaza);
                lblDurum.Text = "";
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    lblDurum.Text = "";
                    Log("[HATA] Mağazalar yüklenemedi: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Son 7 günde güncellenemeyen ürün sayısı varsa düğmede öne çıkarılarak gösterilir.
        /// </summary>
        private async Task SonucSayisiniYenileAsync()
        {
            // Any failure leaves the count at 0, which shows the plain button.
            int sayi = 0;
            try
            {
                sayi = await Task.Run(() => TrendyolEsitlemeDb.SonYediGunSorunluSayisi());
            }
            catch { }
            if (IsDisposed)
            {
                return;
            }
            if (sayi > 0)
            {
                btnSonuclar.Text = "Güncelleme Sonuçları — son 7 günde güncellenemeyen: " + sayi.ToString("N0");
                btnSonuclar.BackColor = Color.Firebrick;
                btnSonuclar.ForeColor = Color.White;
                // Bold white text on red marks that there are problem results from the last seven
                // days.
                btnSonuclar.Font = new Font(Font, FontStyle.Bold);
                btnSonuclar.UseVisualStyleBackColor = false;
            }
            else
            {
                btnSonuclar.Text = "Güncelleme Sonuçları";
                btnSonuclar.UseVisualStyleBackColor = true;
                btnSonuclar.ForeColor = SystemColors.ControlText;
                btnSonuclar.Font = Font;
            }
            // The button's text width has changed, so lblNot's limit, which subtracts the button
            // width, is recomputed.
            EtiketGenislikleriniAyarla();
        }

        #endregion

        #region Envanter

        /// <summary>
        /// Single switch for busy state. When work ends, the send buttons are not simply
        /// re-enabled; they are recomputed from the visible rows.
        /// </summary>
        private void Mesgul(bool mesgul)
        {
            _calisiyor = mesgul;
            btnCek.Enabled = !mesgul;
            cmbMagaza.Enabled = !mesgul;
            btnDurdur.Enabled = mesgul;
            if (pnlEksik != null)
            {
                // The missing panel is disabled while a fetch or send from this window runs.
                pnlEksik.Enabled = !mesgul;
            }
            if (mesgul)
            {
                btnStok.Enabled = false;
                btnFiyat.Enabled = false;
            }
            else
            {
                DugmeSayilariniGuncelle();
            }
        }

        /// <summary>
        /// "NormeRex'de olup mağazada olmayanlar" seçildiğinde ortadaki ürün tablosu yerine eksik
        /// paneli görünür.
        /// </summary>
        private bool EksikModu => cmbFiltre.SelectedIndex == EksikFiltreSirasi;

        /// <summary>
        /// Swaps the grid and the panel. Search is disabled in missing mode because it only filters
        /// the grid.
        /// </summary>
        private void GorunumAyarla()
        {
            bool eksikMod = EksikModu;
            pnlEksik.Visible = eksikMod;
            dgv.Visible = !eksikMod;
            txtAra.Enabled = !eksikMod;
            if (eksikMod)
            {
                pnlEksik.BringToFront();
            }
        }

        /// <summary>
        /// Eksik ürün gönderimini engelleyen bir durum varsa açıklamasını, yoksa null döndürür.
        /// </summary>
        private string EksikGonderimEngeli()
        {
            // Checked first, so a send cannot start while a fetch or a stock/price send is in
            // progress.
            if (_calisiyor)
            {
                return "Başka bir işlem sürüyor; bitmesini bekleyin.";
            }
            // Both must be set, which happens only after a fully successful EnvanteriCekAsync.
            if (_yuklenenMagaza == null || _tablo == null)
            {
                return "Önce \"Envanteri Çek\" ile mağazanın güncel listesini çekin.";
            }
            // Ekranda otomatik yenileme yok: eski listeyle gönderilirse aynı ürün iki kez eklenebilir.
            if (DateTime.Now - _yuklemeZamani > EksikAzamiVeriYasi)
            {
                // For example, data loaded 35 minutes ago exceeds the 30-minute limit, and the
                // message reports "35 dakika".
                return $"Ekrandaki liste {(int)(DateTime.Now - _yuklemeZamani).TotalMinutes} dakika önce çekildi; " +
                       "o arada mağazaya ürün eklenmiş olabilir. Aynı ürün iki kez gönderilmesin diye " +
                       "\"Envanteri Çek\" ile yenileyip tekrar deneyin.";
            }
            return null;
        }

        /// <summary>
        /// Clears all previous state, fetches on a worker thread, builds the table, then loads the
        /// missing panel. Every path ends with Mesgul(false) as long as the window still exists.
        /// </summary>
        private async Task EnvanteriCekAsync()
        {
            if (_calisiyor)
            {
                return;
            }
            var magaza = cmbMagaza.SelectedItem as TyMagazaKaydi;
            if (magaza == null)
            {
                MessageBox.Show("Mağaza seçiniz.", "Eksik Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Each fetch gets its own token source, so Durdur cancels only this run.
            _iptal = new CancellationTokenSource();
            var ct = _iptal.Token;
            Mesgul(true);
            rtbLog.Clear();
            // State is cleared before the fetch, so a failure or cancel leaves nothing that
            // GonderAsync or the panel could send.
            _tablo = null;
            _yuklenenMagaza = null;
            lock (_satirlar)
            {
                _satirlar.Clear();
            }
            dgv.DataSource = null;
            lblOzet.Text = "";
            lblUyari.Visible = false;
            lblDurum.Text = "Envanter çekiliyor...";
            pnlEksik.Temizle("Envanter çekiliyor...");
            // The Progress is created on the UI thread, so its callbacks run there and can write
            // to the label safely.
            var ilerleme = new Progress<string>(s =>
            {
                if (!IsDisposed)
                {
                    lblDurum.Text = s;
                }
            });

            try
            {
                TyEnvanterEkranVerisi veri = await Task.Run(
                    () => _anaForm.TyEnvanterEkraniIcinOkuAsync(magaza, rtbLog, ilerleme, ct));
                if (IsDisposed)
                {
                    return;
                }
                // An authorization failure and an empty read both stop here. _tablo and
                // _yuklenenMagaza stay null.
                if (veri.YetkiHatasi)
                {
                    UyariGoster("Trendyol API bilgileri geçersiz ya da yetki yok (" + veri.Hata + "). Mağaza ayarlarını kontrol edin.");
                    lblDurum.Text = "Yetki hatası.";
                    pnlEksik.Temizle("Trendyol envanteri okunamadığı için liste hazırlanamadı.");
                    return;
                }
                if (veri.Satirlar.Count == 0)
                {
                    UyariGoster("Trendyol'dan ürün okunamadı" + (string.IsNullOrEmpty(veri.Hata) ? "." : " (" + veri.Hata +")."));
                    lblDurum.Text = "Ürün yok.";
                    pnlEksik.Temizle("Trendyol envanteri okunamadığı için liste hazırlanamadı.");
                    return;
                }
                // A partial read continues with the rows that were read, but shows a red warning
                // with read and total counts.
                if (veri.Eksik)
                {
                    UyariGoster("DİKKAT: Trendyol listesi EKSİK okundu (" + veri.OkunanIcerik.ToString("N0") + " / " +
                        veri.ToplamIcerik.ToString("N0") + (string.IsNullOrEmpty(veri.Hata) ? "" : ", " + veri.Hata) +
                        "). Yalnız okunan ürünler gösteriliyor; okunamayanlar karşılaştırılmadı.");
                }

                // Builds the table on a worker thread. TabloKur also refills _satirlar under the
                // lock.
                DataTable tablo = await Task.Run(() => TabloKur(veri));
                if (IsDisposed)
                {
                    return;
                }

                // Store, timestamp and table are set together, and only here, so the data age
                // always matches the table's contents.
                _yuklenenMagaza = magaza;
                _yuklemeZamani = DateTime.Now;
                _tablo = tablo;
                FiltreUygula();

                int bagli = veri.BagliSayisi;
                // These counts use the same conditions as the hidden flag columns in TabloKur, so
                // the summary agrees with the sub-filters.
                int stokFarkli = veri.Satirlar.Count(s => s.Bagli && !TyGonderimeKapali(s.TyDurum) && s.StokFarkli);
                int fiyatFarkli = veri.Satirlar.Count(s => s.Bagli && !TyGonderimeKapali(s.TyDurum) && s.FiyatFarkli);
                int sifir = veri.Satirlar.Count(s => s.Bagli && !TyGonderimeKapali(s.TyDurum) &&
                                                  s.StokFarkli && s.HedefStok == 0);
                lblOzet.Text = "Toplam " + veri.Satirlar.Count.ToString("N0") + " ürün  |  NormeRex'ye bağlı: " +
                    bagli.ToString("N0") + "  |  Bağlı olmayan: " + (veri.Satirlar.Count - bagli).ToString("N0") +
                    "  |  Stok uyuşmazlığı: " + stokFarkli.ToString("N0") + " (sıfırlanacak " + sifir.ToString("N0") + ")" +
                    "  |  Fiyat uyuşmazlığı: " + fiyatFarkli.ToString("N0") +
                    (veri.OzelDurumSayisi > 0 ? "  |  Kilitli/arşiv/kara liste: " + veri.OzelDurumSayisi.ToString("N0") : "") +
                    // Sayı hazır olmadığında 0 değil boş gösterilir.
                    (veri.EksiklerHazir ? "  |  NormeRex'de olup mağazada olmayan: " + veri.Eksikler.Count.ToString("N0") : "");
                Log("[ÖZET] " + lblOzet.Text);

                // A failure to read suppliers gives an empty list, and the panel still loads.
                List<string> tedarikciSecenekleri = await Task.Run(() =>
                {
                    try
                    {
                        return MagazaTedarikcileriniOku("Trendyol", magaza.DbAnahtari);
                    }
                    catch
                    {
                        return new List<string>();
                    }
                });
                if (IsDisposed)
                {
                    return;
                }
                // The warning text is passed only when the missing list was not ready. Otherwise
                // the panel gets null and shows the list.
                pnlEksik.Yukle(tedarikciSecenekleri, veri.Eksikler,
                    veri.EksiklerHazir ? null : veri.EksikUyarisi);
                if (!veri.EksiklerHazir && !string.IsNullOrWhiteSpace(veri.EksikUyarisi))
                {
                    Log("[UYARI] " + veri.EksikUyarisi);
                }
                lblDurum.Text = "Hazır.";
            }
            catch (OperationCanceledException)
            {
                if (!IsDisposed)
                {
                    lblDurum.Text = "Durduruldu.";
                    Log("[BİLGİ] Durduruldu.");
                    pnlEksik.Temizle("Envanter çekimi durduruldu.");
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    lblDurum.Text = "Hata.";
                    Log("[HATA] " + ex.Message);
                    pnlEksik.Temizle("Envanter çekilemedi: " + ex.Message);
                }
            }
            finally
            {
                // Runs on every path, including the early returns, as long as the window still
                // exists.
                if (!IsDisposed)
                {
                    Mesgul(false);
                }
            }
        }

        /// <summary>
        /// Shows the message in red above the grid and also writes it to the log.
        /// </summary>
        private void UyariGoster(string metin)
        {
            lblUyari.Text = metin;
            lblUyari.Visible = true;
            Log("[UYARI] " + metin);
        }

        /// <summary>
        /// Visible columns come first. The underscore columns are 1/0 flags and a search text that
        /// RowFilter conditions test; FiltreUygula hides them in the grid.
        /// </summary>
        private DataTable TabloKur(TyEnvanterEkranVerisi veri)
        {
            var tablo = new DataTable();
            tablo.Columns.Add("Barkod", typeof(string));
            tablo.Columns.Add("Bizdeki Ürün Kodu", typeof(string));
            tablo.Columns.Add("Ürün Adı", typeof(string));
            tablo.Columns.Add("Tedarikçi", typeof(string));
            tablo.Columns.Add("Trendyol Stok", typeof(int));
            tablo.Columns.Add("Hedef Stok", typeof(int));
            tablo.Columns.Add("Trendyol Fiyat", typeof(decimal));
            tablo.Columns.Add("Hedef Fiyat", typeof(decimal));
            tablo.Columns.Add("Trendyol Liste F.", typeof(decimal));
            tablo.Columns.Add("Hedef Liste F.", typeof(decimal));
            tablo.Columns.Add("Trendyol Durumu", typeof(string));
            tablo.Columns.Add("Durum", typeof(string));
            tablo.Columns.Add("Sonuç", typeof(string));
            tablo.Columns.Add("_bagli", typeof(int));
            tablo.Columns.Add("_stokFark", typeof(int));
            tablo.Columns.Add("_fiyatFark", typeof(int));
            tablo.Columns.Add("_ozel", typeof(int));
            tablo.Columns.Add("_sifir", typeof(int));
            tablo.Columns.Add("_arama", typeof(string));

            lock (_satirlar)
            {
                _satirlar.Clear();
                tablo.BeginLoadData();
                foreach (TyEnvanterSatiri s in veri.Satirlar)
                {
                    _satirlar[s.Barkod] = s;
                    // Any non-empty marketplace status counts as special. Only statuses for which
                    // TyGonderimeKapali returns true also block the mismatch flags.
                    bool ozel = !string.IsNullOrEmpty(s.TyDurum);
                    bool gonderilmez = TyGonderimeKapali(s.TyDurum);
                    tablo.Rows.Add(
                        s.Barkod,
                        s.UrunKodu,
                        s.Ad,
                        s.Tedarikci,
                        (object)s.TyStok ?? DBNull.Value,
                        (object)s.HedefStok ?? DBNull.Value,
                        (object)s.TyFiyat ?? DBNull.Value,
                        (object)s.HedefFiyat ?? DBNull.Value,
                        (object)s.TyListe ?? DBNull.Value,
                        (object)s.HedefListe ?? DBNull.Value,
                        ozel ? TyDurumAdiGenel(s.TyDurum) : "",
                        DurumMetni(s),
                        "",
                        s.Bagli ? 1 : 0,
                        s.Bagli && !gonderilmez && s.StokFarkli ? 1 : 0,
                        s.Bagli && !gonderilmez && s.FiyatFarkli ? 1 : 0,
                        ozel ? 1 : 0,
                        s.Bagli && !gonderilmez && s.StokFarkli && s.HedefStok == 0 ? 1 : 0,
                        (s.Barkod + " " + s.UrunKodu + " " + s.Ad + " " + s.ProductMainId + " " + s.StockCode)
                            .ToLowerInvariant());
                }
                tablo.EndLoadData();
            }
            return tablo;
        }

        /// <summary>
        /// Satırın durum metni; bağlı olmayan ürün için yalnız "Bağlı değil" yazılır.
        /// </summary>
        private static string DurumMetni(TyEnvanterSatiri s)
        {
            if (!s.Bagli)
            {
                return "Bağlı değil";
            }
            var parcalar = new List<string>();
            if (!string.IsNullOrEmpty(s.TyDurum))
            {
                parcalar.Add(TyDurumAdiGenel(s.TyDurum).ToLower(new CultureInfo("tr-TR")) +
                    (TyGonderimeKapali(s.TyDurum) ? " (gönderilmez)" : " (yine de gönderilir)"));
            }
            if (s.StokFarkli)
            {
                parcalar.Add(s.HedefStok == 0
                    ? "stok sıfırlanacak" + (string.IsNullOrEmpty(s.SifirlamaSebebi) ? "" : ": " + s.SifirlamaSebebi)
                    : "stok farklı");
            }
            if (s.FiyatFarkli)
            {
                parcalar.Add("fiyat farklı");
            }
            return parcalar.Count > 0 ? string.Join(", ", parcalar) : "Güncel";
        }

        #endregion

        #region Filtre ve görünüm

        /// <summary>
        /// Rebuilds the view from the current filter, sub-filter and search text, then recounts the
        /// buttons. Without a table it only resets the view and buttons.
        /// </summary>
        private void FiltreUygula()
        {
            GorunumAyarla();
            if (_tablo == null)
            {
                DugmeSayilariniGuncelle();
                return;
            }
            var kosullar = new List<string>();
            // Indices 0 and 4 add no condition. Index 4 hides the grid anyway.
            switch (cmbFiltre.SelectedIndex)
            {
                case 1:
                    kosullar.Add("_bagli = 1");
                    switch (cmbAltFiltre.SelectedIndex)
                    {
                        case 1: kosullar.Add("_stokFark = 1"); break;
                        case 2: kosullar.Add("_fiyatFark = 1"); break;
                        case 3: kosullar.Add("_sifir = 1"); break;
                        // "Up to date" means no stock or price difference and no special
                        // marketplace status.
                        case 4: kosullar.Add("_stokFark = 0 AND _fiyatFark = 0 AND _ozel = 0"); break;
                    }
                    break;
                case 2:
                    kosullar.Add("_bagli = 0");
                    break;
                case 3:
                    kosullar.Add("_ozel = 1");
                    break;
            }
            // Escapes the text for a DataView LIKE: single quotes are doubled, and [, % and * are
            // wrapped in brackets. For example, "50%" becomes "50[%]". The text is lowercased to
            // match _arama.
            string arama = (txtAra.Text ?? "").Trim().ToLowerInvariant()
                .Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]");
            if (arama.Length > 0)
            {
                kosullar.Add("_arama LIKE '%" + arama + "%'");
            }

            // An empty condition list joins to an empty RowFilter, which shows every row.
            var gorunum = new DataView(_tablo) { RowFilter = string.Join(" AND ", kosullar) };
            // Assigning a new source recreates the columns, so the helper columns must be hidden
            // again after every rebind.
            dgv.DataSource = gorunum;

            foreach (string sutun in new[] { "_bagli", "_stokFark", "_fiyatFark", "_ozel", "_sifir", "_arama" })
            {
                if (dgv.Columns.Contains(sutun))
                {
                    dgv.Columns[sutun].Visible = false;
                }
            }
            lblDurum.Text = gorunum.Count.ToString("N0") + " satır gösteriliyor.";
            DugmeSayilariniGuncelle();
        }

        /// <summary>
        /// Düğmelerdeki sayılar tüm tablodaki değil, şu an görünen satırlardaki uyuşmazlıkları gösterir.
        /// </summary>
        private void DugmeSayilariniGuncelle()
        {
            // Eksikler kapsamında tablo görünmüyor; güncelleme düğmeleri kapalı kalır.
            if (EksikModu)
            {
                btnStok.Text = "Stokları Güncelle (0)";
                btnFiyat.Text = "Fiyatları Güncelle (0)";
                btnStok.Enabled = false;
                btnFiyat.Enabled = false;
                return;
            }
            // Counts only the rows the view shows. For example, the "Bağlı olmayanlar" filter
            // always gives 0, because the difference flags require a bound product.
            var gorunum = dgv.DataSource as DataView;
            int stok = 0, fiyat = 0;
            if (gorunum != null)
            {
                foreach (DataRowView r in gorunum)
                {
                    if (Convert.ToInt32(r["_stokFark"]) == 1) stok++;
                    if (Convert.ToInt32(r["_fiyatFark"]) == 1) fiyat++;
                }
            }
            btnStok.Text = "Stokları Güncelle (" + stok.ToString("N0") + ")";
            btnFiyat.Text = "Fiyatları Güncelle (" + fiyat.ToString("N0") + ")";
            // A button is enabled only when nothing is running and at least one visible row has
            // that difference.
            btnStok.Enabled = !_calisiyor && stok > 0;
            btnFiyat.Enabled = !_calisiyor && fiyat > 0;
        }

        /// <summary>
        /// Satır rengi önce Sonuç'a, o yoksa Durum'a göre belirlenir.
        /// </summary>
        private void Dgv_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header rows (index -1) and a grid without the Durum column, such as during a rebind,
            // are skipped.
            if (e.RowIndex < 0 || !dgv.Columns.Contains("Durum"))
            {
                return;
            }
            var gorunum = dgv.DataSource as DataView;
            // Row indices refer to the bound DataView. The bound check covers a grid briefly out
            // of step with its source.
            if (gorunum == null || e.RowIndex >= gorunum.Count)
            {
                return;
            }
            DataRowView satir = gorunum[e.RowIndex];
            string sonuc = satir["Sonuç"]?.ToString() ?? "";
            string durum = satir["Durum"]?.ToString() ?? "";
            Color renk;
            if (sonuc.StartsWith("Güncellendi"))
            {
                renk = Color.DarkGreen;
            }
            else if (sonuc.StartsWith("KDV eksik: arşive alındı"))
            {
                renk = Color.SaddleBrown;
            }
            else if (sonuc.StartsWith("KDV eksik: arşive gönderildi"))
            {
                renk = Color.DimGray;
            }
            else if (sonuc.Length > 0 && !sonuc.Contains("bekleniyor"))
            {
                renk = Color.Firebrick;
            }
            else if (durum == "Bağlı değil")
            {
                renk = Color.Gray;
            }
            else if (durum == "Güncel")
            {
                renk = Color.DarkGreen;
            }
            else if (Convert.ToInt32(satir["_ozel"]) == 1)
            {
                renk = Color.SaddleBrown;
            }
            else if (Convert.ToInt32(satir["_sifir"]) == 1)
            {
                renk = Color.Firebrick;
            }
            else
            {
                // Remaining bound rows have a plain stock or price difference. For example, Sonuç
                // "Sonuç bekleniyor" with Durum "stok farklı" ends here as orange.
                renk = Color.DarkOrange;
            }
            e.CellStyle.ForeColor = renk;
        }

        #endregion

        #region Gönderim

        /// <summary>
        /// Sends the visible rows flagged for stock or for price. The guards run in order: busy or
        /// not loaded, full update running, stale data, nothing selected, user declines, and a
        /// re-check after the dialog.
        /// </summary>
        private async Task GonderAsync(bool stokMu)
        {
            if (_calisiyor || _tablo == null || _yuklenenMagaza == null)
            {
                return;
            }
            TyMagazaKaydi magaza = _yuklenenMagaza;
            // Blocked while the main form's full update runs, so the same products are not sent
            // from two places at once.
            if (_anaForm.TyTamGuncellemeCalisiyorMu)
            {
                MessageBox.Show("Trendyol tam stok + fiyat güncellemesi şu an çalışıyor. Aynı ürünlere iki yerden " +
                    "gönderim yapılmaması için bitmesini bekleyin, sonra envanteri yeniden çekin.",
                    "Gönderim yapılmadı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // For example, data loaded 12 minutes ago exceeds the 10-minute limit, and nothing is
            // sent.
            if (DateTime.Now - _yuklemeZamani > AzamiVeriYasi)
            {
                MessageBox.Show("Ekrandaki veriler " + ((int)(DateTime.Now - _yuklemeZamani).TotalMinutes) +
                    " dakika önce çekildi. Güncel olmayan değerle gönderim yapılmaz; lütfen \"Envanteri Çek\" ile yenileyip tekrar deneyin.",
                    "Veriler eski", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var gorunum = dgv.DataSource as DataView;
            if (gorunum == null)
            {
                return;
            }
            // The stock button reads _stokFark and the price button reads _fiyatFark, the same
            // flags that DugmeSayilariniGuncelle counts.
            string alan = stokMu ? "_stokFark" : "_fiyatFark";
            var secilen = new List<TyEnvanterSatiri>();
            // Rows are matched to their objects by barcode under the lock. A grid row without an
            // object is skipped.
            lock (_satirlar)
            {
                foreach (DataRowView r in gorunum)
                {
                    if (Convert.ToInt32(r[alan]) != 1)
                    {
                        continue;
                    }
                    if (_satirlar.TryGetValue(r["Barkod"]?.ToString() ?? "", out TyEnvanterSatiri satir))
                    {
                        secilen.Add(satir);
                    }
                }
            }
            if (secilen.Count == 0)
            {
                MessageBox.Show("Gösterilen satırlarda gönderilecek " + (stokMu ? "stok" : "fiyat") +
                    " uyuşmazlığı yok.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only stock sends count rows that will be set to zero, for the extra line in the
            // dialog.
            int sifirlanacak = stokMu ? secilen.Count(s => s.HedefStok == 0) : 0;

            if (MessageBox.Show(
                    secilen.Count.ToString("N0") + " ürünün " + (stokMu ? "STOK" : "FİYAT") + " bilgisi \"" +
                    magaza.Adi + "\" mağazasına (Trendyol) gönderilecek." + Environment.NewLine + Environment.NewLine +
                    (sifirlanacak > 0 ? "Bunların " + sifirlanacak.ToString("N0") + " tanesinin stoğu SIFIRLANACAK (satışa kapanacak)." + Environment.NewLine + Environment.NewLine : "") +
                    (stokMu ? "Satışta kalacak ürünlerin fiyatı da farklıysa BİRLİKTE gönderilir (eski fiyatla satışa açılmasın)." :
                        "Stoğu 0 gidecek ürünlere fiyat gönderilmez.") + Environment.NewLine + Environment.NewLine +
                    "Arşivdeki ürünlere gönderim yapılmaz. Kilitli ve kara listedeki ürünlere yine de gönderilir: Trendyol " +
                    "kilidi ya da kara listeyi kaldırdığında ürün doğru stok ve fiyatla açılsın." + Environment.NewLine + Environment.NewLine +
                    "Trendyol'un \"KDV girmeniz gerekmektedir\" diye reddettiği ürünler satışta kalmasın diye otomatik " +
                    "olarak ARŞİVE alınır (silinmez; panelden arşivden çıkarılabilir)." + Environment.NewLine + Environment.NewLine +
                    "Gönderimden sonra Trendyol'un ürün bazında verdiği cevap \"Sonuç\" sütununa yazılacak." + Environment.NewLine + Environment.NewLine +
                    "Devam edilsin mi?",
                    stokMu ? "Stokları Güncelle" : "Fiyatları Güncelle",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            // The confirmation dialog can stay open for a long time, so both the full-update check
            // and the age check are repeated after it.
            if (_anaForm.TyTamGuncellemeCalisiyorMu || DateTime.Now - _yuklemeZamani > AzamiVeriYasi)
            {
                MessageBox.Show("Onay beklenirken veriler eskidi ya da tam güncelleme başladı. Gönderim yapılmadı; " +
                    "lütfen \"Envanteri Çek\" ile yenileyip tekrar deneyin.", "Gönderim yapılmadı",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A new token source for this send, so Durdur cancels it and not an earlier fetch.
            _iptal = new CancellationTokenSource();
            var ct = _iptal.Token;
            Mesgul(true);
            var ilerleme = new Progress<string>(s =>
            {
                if (!IsDisposed)
                {
                    lblDurum.Text = s;
                }
            });
            lblDurum.Text = "Gönderiliyor...";

            try
            {
                // The two flags passed are stokMu and !stokMu, so exactly one of stock or price is
                // requested per send.
                TyEkranGonderimi sonuc = await Task.Run(
                    () => _anaForm.TyEnvanterEkranindanGonderAsync(magaza, secilen, stokMu, !stokMu, rtbLog, ct));
                if (IsDisposed)
                {
                    return;
                }
                Log("[BİLGİ] " + sonuc.Gonderilen.ToString("N0") + " ürün Trendyol'a iletildi" +
                    (sonuc.Atlanan > 0 ? ", " + sonuc.Atlanan + " ürün atlandı (arşivde ya da bağlı değil)" : "") +
                    ". Sonuç bekleniyor...");

                // Önce kayıtlı sonuçlar yazılır, ardından bu çalıştırmanın sonuçları beklenir.
                SonuclariYaz(await Task.Run(() =>
                    TrendyolEsitlemeDb.CalistirmaSonuclari(magaza.DbAnahtari, sonuc.Calistirma)), sonuc);
                // Waits for the marketplace's answers for this run. The result maps barcode to a
                // pair of result text and detail.
                Dictionary<string, KeyValuePair<string, string>> son = await Task.Run(
                    () => _anaForm.TyEkranSonuclariniBekleAsync(magaza, sonuc.Calistirma, rtbLog, ilerleme, ct));
                if (IsDisposed)
                {
                    return;
                }
                SonuclariYaz(son, sonuc);

                // Groups by result text and orders by count. For example, 8 "Güncellendi" and 2
                // "KDV eksik" give "8 güncellendi, 2 kdv eksik".
                var sayilar = son.Values.GroupBy(v => v.Key)
                                        .ToDictionary(x => x.Key, x => x.Count());
                string ozet = string.Join(", ", sayilar.OrderByDescending(x => x.Value)
                    .Select(x => x.Value.ToString("N0") + " " + x.Key.ToLower(new CultureInfo("tr-TR"))));
                Log("[SONUÇ] " + ozet);
                lblDurum.Text = ozet;

                // New results have been stored, so the count on the results button is refreshed.
                await SonucSayisiniYenileAsync();

                // These results are counted as still undecided. Any other result except
                // "Güncellendi" counts as a rejection and turns the dialog icon into a warning.
                System.Func<string, bool> bekliyor = d => d == "Sonuç bekleniyor" ||
                    d == "Kontrol bekleniyor" || d == "KDV eksik" || d == "KDV eksik: arşive gönderildi";
                int belirsiz = son.Values.Count(v => bekliyor(v.Key));
                bool reddedilen = son.Values.Any(v => v.Key != "Güncellendi" && !bekliyor(v.Key));
                MessageBox.Show("Gönderim tamamlandı: " + ozet + "." + Environment.NewLine + Environment.NewLine +
                    "Ürün bazında sebepler \"Sonuç\" sütununda yazıyor." + (belirsiz > 0 ?
                    Environment.NewLine + Environment.NewLine + belirsiz.ToString("N0") + " ürünün sonucu henüz gelmedi; " +
                    "Güncelleme Sonuçları ekranındaki düğmeyle ya da bir sonraki tam güncellemede kendiliğinden sorulur." : ""),
                    "Gönderim tamamlandı", MessageBoxButtons.OK, reddedilen ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (OperationCanceledException)
            {
                if (!IsDisposed)
                {
                    lblDurum.Text = "Durduruldu.";
                    // Batches that were already sent are not undone by cancelling; only the
                    // remaining work stops.
                    Log("[BİLGİ] Gönderim durduruldu. Gönderilmiş partiler geri alınmaz.");
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    lblDurum.Text = "Hata.";
                    Log("[HATA] " + ex.Message);
                }
            }
            finally
            {
                if (!IsDisposed)
                {
                    // Re-enables the buttons and reapplies the filter, so the counts reflect the
                    // flags that SonuclariYaz cleared.
                    Mesgul(false);
                    FiltreUygula();
                }
            }
        }

        /// <summary>
        /// Okunan sonuçlar tabloya yazılır; kabul edilen değerler ve arşive alınan ürünlerin
        /// durumu hem tabloda hem satır nesnelerinde güncellenir.
        /// </summary>
        private void SonuclariYaz(Dictionary<string, KeyValuePair<string, string>> sonuclar,
                                  TyEkranGonderimi gonderim)
        {
            // Called twice per send, with stored results and then with awaited results. An empty
            // or null map leaves the table untouched.
            if (_tablo == null || sonuclar == null || sonuclar.Count == 0)
            {
                return;
            }
            // The grid is detached while the rows are edited, and the FiltreUygula at the end
            // binds it again.
            dgv.DataSource = null;
            // Row lookup by barcode, built once per call. Results for barcodes not in the table
            // are skipped.
            var satirlar = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow r in _tablo.Rows)
            {
                satirlar[r["Barkod"]?.ToString() ?? ""] = r;
            }
            foreach (KeyValuePair<string, KeyValuePair<string, string>> c in sonuclar)
            {
                if (!satirlar.TryGetValue(c.Key, out DataRow r))
                {
                    continue;
                }
                string sonuc = c.Value.Key, ayrinti = c.Value.Value;
                // The Sonuç text is "result: detail", or just the result when the detail is blank.
                r["Sonuç"] = string.IsNullOrWhiteSpace(ayrinti) ? sonuc : sonuc + ": " + ayrinti;
                if (sonuc == "KDV eksik: arşive alındı")
                {
                    // Ürün artık arşivde: uyuşmazlık olarak sayılmaz.
                    TyEnvanterSatiri satir;
                    lock (_satirlar) { _satirlar.TryGetValue(c.Key, out satir); }
                    if (satir != null)
                    {
                        satir.TyDurum = "archived";
                        if (satir.Ty != null)
                        {
                            satir.Ty.TyDurum = "archived";
                        }
                        // Both difference flags are cleared in the object and in the table. _ozel
                        // is set, so the row moves under the special-status filter.
                        satir.StokFarkli = satir.FiyatFarkli = false;
                        r["Trendyol Durumu"] = TyDurumAdiGenel("archived");
                        r["_ozel"] = 1;
                        r["_stokFark"] = 0;
                        r["_fiyatFark"] = 0;
                        r["_sifir"] = 0;
                        r["Durum"] = DurumMetni(satir);
                    }
                }
                else if (sonuc == "Güncellendi")
                {
                    // Yalnız bu gönderimde giden ve Trendyol'un kabul ettiği değerler hedefe çekilir.
                    TyEnvanterSatiri satir;
                    lock (_satirlar) { _satirlar.TryGetValue(c.Key, out satir); }
                    if (satir != null)
                    {
                        // Stock is marked as updated only when this send carried the barcode's
                        // stock, the row was still flagged and a target exists. The shown value
                        // then becomes the target.
                        if (gonderim.StokGidenler.Contains(c.Key) &&
                            Convert.ToInt32(r["_stokFark"]) == 1 && satir.HedefStok.HasValue)
                        {
                            r["Trendyol Stok"] = satir.HedefStok.Value;
                            r["_stokFark"] = 0;
                            r["_sifir"] = 0;
                            satir.StokFarkli = false;
                            satir.TyStok = satir.HedefStok;
                            if (satir.Ty != null)
                            {
                                satir.Ty.Stok = satir.HedefStok;
                            }
                        }
                        // Price needs both a sale and a list target. For example, a target of 100
                        // with list 120 replaces the shown 90/110 and clears _fiyatFark.
                        if (gonderim.FiyatGidenler.Contains(c.Key) &&
                            Convert.ToInt32(r["_fiyatFark"]) == 1 && satir.HedefFiyat.HasValue && satir.HedefListe.HasValue)
                        {
                            r["Trendyol Fiyat"] = satir.HedefFiyat.Value;
                            r["Trendyol Liste F."] = satir.HedefListe.Value;
                            r["_fiyatFark"] = 0;
                            satir.FiyatFarkli = false;
                            satir.TyFiyat = satir.HedefFiyat;
                            satir.TyListe = satir.HedefListe;
                            if (satir.Ty != null)
                            {
                                satir.Ty.SatisFiyati = satir.HedefFiyat;
                                satir.Ty.ListeFiyati = satir.HedefListe;
                            }
                        }
                        // Durum is recomputed from the updated object, so a row with no
                        // differences left and no status reads "Güncel".
                        r["Durum"] = DurumMetni(satir);
                    }
                }
            }
            // Rebinds the grid with the current filters and recounts the send buttons.
            FiltreUygula();
        }

        #endregion
    }
}
