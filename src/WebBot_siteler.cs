/*
 * Shows the web-bot sites in an upper grid, and the selected site's product links and the bot log
 * in tabs below, all read from WebBotVeri and WebBotMotoru. A 5-second timer calls
 * SiteleriYukleAsync, which rebinds the site grid, puts the selection back by supplier name,
 * refreshes the status line and decides whether LinkleriYukleAsync must reload the products.
 * _linkKaynagi, _linkSonTarama and _sonLinkYukleme record which source's products are shown, which
 * scan time they reflect and when they were loaded. _bagliyor keeps rebinding from triggering
 * product loads, and _yukleniyor stops site loads from overlapping. Each button's action ends in a
 * site reload, and engine events redraw status and log on the UI thread.
 */
using KilavuzDugmesi = Opencart_Pazaryeri_Entegrasyonu.KilavuzDugmesi;
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// "Web'den Ürün Al" - XML'i olmayan sitelerden ürün çeken botun
    /// arayüzü. Siteler üstte; seçili sitenin ürünleri ve bot günlüğü altta.
    /// Botu Services.WebBotMotoru çalıştırıyor, bu ekran yalnızca onu gösteriyor.
    /// </summary>
    public class WebBot_siteler : Form
    {
        /// <summary>
        /// Readonly, so they are created in the constructor through Dugme; DugmeleriAyarla enables
        /// them only while a site row is current.
        /// </summary>
        readonly Button btnDuzenle, btnTara, btnAktif, btnLinkYenile;

        /// <summary>
        /// Guards SiteleriYukleAsync against re-entry: timer ticks, button actions and the setup
        /// window's close can all call it while an earlier await is pending, and a second call
        /// returns at once instead of waiting.
        /// </summary>
        bool _yukleniyor;

        // True while the site grid is rebound and its selection restored.
        bool _bagliyor;

        // Üstteki liste her 5 sn'de yenileniyor; ürünleri de yalnızca o kaynak
        // seçiliyken, en fazla 20 sn'de bir ve son tarama değiştiyse
        string _linkKaynagi, _linkSonTarama;

        readonly DataGridView gridSiteler = new DataGridView(), gridLinkler = new DataGridView();
        readonly TextBox txtGunluk = new TextBox();
        readonly Label lblDurum = new Label(), lblBilgi = new Label(), lblLinkOzet = new Label();
        /// <summary>
        /// 5000 ms tick; started in Shown only after the first load finishes, and disposed in
        /// FormClosed.
        /// </summary>
        readonly System.Windows.Forms.Timer zamanlayici = new System.Windows.Forms.Timer { Interval = 5000 };
        /// <summary>
        /// Summaries from the last successful load; empty until then, so Shown opens the setup
        /// window when none exist.
        /// </summary>
        System.Collections.Generic.List<WebBotKaynakOzeti> _ozetler = new System.Collections.Generic.List<WebBotKaynakOzeti>();
        /// <summary>
        /// Starts true so the first DurumYaz fills the log; engine events set it again, and
        /// DurumYaz rewrites the log text only when it is set.
        /// </summary>
        bool _gunlukKirli = true;
        /// <summary>
        /// MinValue makes the first 20-second check in SiteleriYukleAsync pass.
        /// </summary>
        DateTime _sonLinkYukleme = DateTime.MinValue;

        public WebBot_siteler()
        {
            Text = "Web'den Ürün Al";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1300, 800);
            MinimumSize = new Size(820, 520);
            Font = new Font("Segoe UI", 9.5f);

            var araPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(8, 8, 8, 2)
            };
            var btnYeni = new Button
            {
                Text = "+  Yeni Site Ekle",
                AutoSize = true,
                Height = 32,
                BackColor = Color.FromArgb(0x2E, 0x7D, 0x32),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Padding = new Padding(8, 2, 8, 2),
                Margin = new Padding(3)
            };
            btnYeni.FlatAppearance.BorderSize = 0;
            // A null setting tells the setup window to add a new site rather than edit one.
            btnYeni.Click += (s, e) => KurulumAc(null);

            btnDuzenle = Dugme("Ürün Ekle / Ayarlar", async (s, e) => await DuzenleAsync());
            btnTara = Dugme("Fiyat/Stok Şimdi Güncelle", async (s, e) => await TaraAsync());
            btnAktif = Dugme("Durdur", async (s, e) => await AktifDegistirAsync());

            araPanel.Controls.Add(btnYeni);
            araPanel.Controls.Add(btnDuzenle);
            araPanel.Controls.Add(btnTara);
            araPanel.Controls.Add(btnAktif);
            araPanel.Controls.Add(KilavuzDugmesi.Olustur("web-urun"));

            lblBilgi.Dock = DockStyle.Top;
            lblBilgi.AutoSize = true;
            lblBilgi.Padding = new Padding(10, 2, 10, 6);
            lblBilgi.ForeColor = Color.DimGray;
            lblBilgi.Text =
                "XML'i olmayan bir siteden ürünleri tek tek görerek eklersiniz: siteyi açın, ürün sayfasında " +
                "bilgileri kontrol edip \"Bu ürünü ekle\"ye basın. Site, XML tedarikçileri gibi mağaza " +
                "tedarikçi seçimi, kâr oranları ve kategori/marka eşleştirmeyle çalışır. Bot, PazarApi " +
                "açıkken eklenen ürünlerin fiyat ve stoğunu düzenli olarak yeniden okur; değişiklik " +
                "pazaryerlerine gönderilir. Sayfa açılamazsa stok değiştirilmez.";

            GridHazirla(gridSiteler);
            gridSiteler.Dock = DockStyle.Fill;
            gridSiteler.MultiSelect = false;
            // Button state follows every selection change, but during rebinding the product load
            // is skipped because SiteleriYukleAsync decides that itself afterwards.
            gridSiteler.SelectionChanged += async (s, e) => { DugmeleriAyarla(); if (_bagliyor) return; await LinkleriYukleAsync(false); };
            gridSiteler.CellDoubleClick += async (s, e) => { if (e.RowIndex >= 0) await DuzenleAsync(); };

            GridHazirla(gridLinkler);
            gridLinkler.Dock = DockStyle.Fill;
            // Çift tıklanınca ürünün sayfası açılır: bozulan eşleştirmeyi gözle
            // görmek en hızlı yol, adıyla aramak için siteyi tek tek dolaşmak
            // gerekmiyor.
            gridLinkler.CellDoubleClick += (s, e) =>
            {
                // RowIndex is -1 for a header double-click, and the Link column exists only if the
                // loaded table has one.
                if (e.RowIndex < 0 || !gridLinkler.Columns.Contains("Link"))
                {
                    return;
                }

                // A DBNull or missing value converts to an empty string, so only addresses
                // beginning with http are opened.
                var adres = Convert.ToString(gridLinkler.Rows[e.RowIndex].Cells["Link"].Value);
                if (adres.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Process.Start(adres);
                    }
                    catch
                    {
                        // Bilgisayarda tanımlı bir tarayıcı yoksa sessizce geçilir.
                    }
                }
            };
            var linkAraPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(4, 2, 4, 2)
            };
            // Forced load: reloads even when the same source is already shown.
            btnLinkYenile = Dugme("Yenile", async (s, e) => await LinkleriYukleAsync(true));
            lblLinkOzet.AutoSize = true;
            lblLinkOzet.Margin = new Padding(8, 9, 3, 3);
            linkAraPanel.Controls.Add(btnLinkYenile);
            linkAraPanel.Controls.Add(lblLinkOzet);

            txtGunluk.Dock = DockStyle.Fill;
            txtGunluk.Multiline = true;
            txtGunluk.ReadOnly = true;
            txtGunluk.ScrollBars = ScrollBars.Both;
            txtGunluk.WordWrap = false;
            txtGunluk.BackColor = Color.White;
            txtGunluk.Font = new Font("Consolas", 9f);
            var sekmeler = new TabControl { Dock = DockStyle.Fill };
            var sekmeUrunler = new TabPage("Ürünler");
            sekmeUrunler.Controls.Add(gridLinkler);
            sekmeUrunler.Controls.Add(linkAraPanel);
            var sekmeGunluk = new TabPage("Bot günlüğü");
            sekmeGunluk.Controls.Add(txtGunluk);
            sekmeler.TabPages.Add(sekmeUrunler);
            sekmeler.TabPages.Add(sekmeGunluk);

            var bolme = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            bolme.Panel1.Controls.Add(gridSiteler);
            bolme.Panel2.Controls.Add(sekmeler);

            lblDurum.Dock = DockStyle.Bottom;
            lblDurum.AutoSize = false;
            lblDurum.Height = 26;
            lblDurum.Padding = new Padding(10, 4, 10, 4);
            lblDurum.AutoEllipsis = true;

            // WinForms docks controls from the last added to the first, so the status label takes
            // the bottom, the toolbar then the info label take the top, and the split container
            // fills what remains.
            Controls.Add(bolme);
            Controls.Add(lblBilgi);
            Controls.Add(araPanel);
            Controls.Add(lblDurum);

            // Caps the auto-sized label's width so its long text wraps; a height of 0 leaves the
            // height unlimited, and the width never drops below 200.
            Resize += (s, e) => lblBilgi.MaximumSize = new Size(Math.Max(200, ClientSize.Width - 10), 0);

            // The engine can raise Degisti from any thread, so the log is only marked dirty here
            // and DurumYaz is posted to the UI thread; the handle check avoids BeginInvoke before
            // the handle exists or after disposal.
            Action motorDegisti = () =>
            {
                _gunlukKirli = true;
                if (!IsDisposed && IsHandleCreated)
                {
                    BeginInvoke(new Action(DurumYaz));
                }
            };
            // Degisti is a static event, so the handler is removed on close to keep the engine
            // from calling into a closed form.
            WebBotMotoru.Degisti += motorDegisti;
            FormClosed += (s, e) =>
            {
                WebBotMotoru.Degisti -= motorDegisti;
                zamanlayici.Dispose();
            };

            // Each tick reloads sites; overlapping ticks return early through _yukleniyor.
            zamanlayici.Tick += async (s, e) => await SiteleriYukleAsync();
            Shown += async (s, e) =>
            {
                lblBilgi.MaximumSize = new Size(Math.Max(200, ClientSize.Width - 10), 0);
                // Sizes are final in Shown: the site grid gets a third of the height, at least 120
                // px.
                bolme.SplitterDistance = Math.Max(120, bolme.Height / 3);
                DurumYaz();
                await SiteleriYukleAsync();
                zamanlayici.Start();
                // Hiç site yoksa ekleme penceresi doğrudan açılır.
                if (_ozetler.Count == 0)
                {
                    KurulumAc(null);
                }
            };
            // No row is current yet, so this starts with all three site buttons disabled.
            DugmeleriAyarla();
        }

        /// <summary>
        /// Shared setup for both grids: read-only, whole-row selection, no row headers, columns
        /// sized to displayed cells.
        /// </summary>
        static void GridHazirla(DataGridView g)
        {
            g.ReadOnly = true;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeRows = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.RowHeadersVisible = false;
            g.BackgroundColor = SystemColors.Window;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
        }

        Button Dugme(string metin, EventHandler tik)
        {
            var d = new Button { Text = metin, AutoSize = true, Height = 32, Margin = new Padding(3) };
            d.Click += tik;
            return d;
        }

        /// <summary>Listede seçili sitenin kaynak adı (Tedarikçi kolonu).</summary>
        string SeciliKaynak
        {
            get
            {
                // Null before the first binding, when no row is current, or when the bound table
                // lacks the Tedarikçi column.
                if (gridSiteler.CurrentRow == null || !gridSiteler.Columns.Contains("Tedarikçi"))
                {
                    return null;
                }

                return Convert.ToString(gridSiteler.CurrentRow.Cells["Tedarikçi"].Value);
            }
        }

        void DugmeleriAyarla()
        {
            var kaynak = SeciliKaynak;
            var varKayit = !string.IsNullOrEmpty(kaynak);
            // All three buttons share one enabled state.
            btnDuzenle.Enabled = btnTara.Enabled = btnAktif.Enabled = varKayit;

            var o = _ozetler.FirstOrDefault(x => x.KaynakAdi == kaynak);
            // Shows "Başlat" only for a known, inactive site; an unknown source keeps "Durdur".
            btnAktif.Text = o != null && !o.Aktif ? "Başlat" : "Durdur";
        }

        void DurumYaz()
        {
            if (IsDisposed)
            {
                return;
            }

            var su = WebBotMotoru.SuAn;
            // Three states: engine not running, running with no current task, or running with its
            // current task shown.
            lblDurum.Text = !WebBotMotoru.Calisiyor
                ? "Bot, PazarApi açıldıktan kısa süre sonra başlar."
                : string.IsNullOrEmpty(su) ? "Bot hazır." : "Bot: " + su;

            if (!_gunlukKirli)
            {
                return;
            }

            _gunlukKirli = false;
            var satirlar = WebBotMotoru.Gunluk();
            // Replaces the whole log and moves the caret to the end, so the newest line is
            // visible.
            txtGunluk.Text = string.Join(Environment.NewLine, satirlar);
            txtGunluk.SelectionStart = txtGunluk.TextLength;
            txtGunluk.ScrollToCaret();
        }

        async Task SiteleriYukleAsync()
        {
            if (_yukleniyor)
            {
                return;
            }
            _yukleniyor = true;
            try
            {
                // The data read runs on a worker thread; the continuation returns to the UI thread
                // before the grid is touched.
                var liste = await Task.Run(() => WebBotVeri.Ozetler());
                if (IsDisposed)
                {
                    return;
                }
                _ozetler = liste;

                // Captured before rebinding, because a new DataSource replaces the grid's rows and
                // current row.
                var secili = SeciliKaynak;

                var tablo = new DataTable();
                tablo.Columns.Add("Tedarikçi");
                tablo.Columns.Add("Site");
                tablo.Columns.Add("Durum");
                // Typed int columns make these two sort numerically rather than as text.
                tablo.Columns.Add("Ürün", typeof(int));
                tablo.Columns.Add("Sorunlu", typeof(int));
                tablo.Columns.Add("Son Güncelleme");

                foreach (var o in liste)
                {
                    tablo.Rows.Add(o.KaynakAdi, o.Site, o.Aktif ? "Çalışıyor" : "Durduruldu",
                                   o.UrunSayisi, o.HataSayisi, o.SonTarama);
                }
                // Setting DataSource and CurrentCell both raise SelectionChanged; the flag makes
                // that handler skip product loading until the finally block.
                _bagliyor = true;
                try
                {
                    gridSiteler.DataSource = tablo;

                    if (secili != null)
                    {
                        foreach (DataGridViewRow satir in gridSiteler.Rows)
                        {
                            if (Convert.ToString(satir.Cells["Tedarikçi"].Value) == secili)
                            {
                                // Making a cell current moves the selection to that row, restoring
                                // the user's choice after the rebind.
                                gridSiteler.CurrentCell = satir.Cells[0];
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    _bagliyor = false;
                }
                DugmeleriAyarla();

                DurumYaz();

                // Bu kaynağın ürünleri hiç yüklenmemişse hemen göster; zaten gösteriliyorsa
                // ve özette yeni tarama yoksa tabloya hiç dokunma (seçimi bozmaz).
                var su = _ozetler.FirstOrDefault(o => o.KaynakAdi == SeciliKaynak);
                // A differing source means the product list was never loaded, was reset when the
                // setup window closed, or another site is now selected. Otherwise a reload needs
                // the same source still shown, a new scan time
                // and more than 20 seconds since the last load. For example, a load at 10:00:00
                // followed by a new scan seen at 10:00:05 waits for the first Tick after 10:00:20.
                if (_linkKaynagi != SeciliKaynak)
                {
                    await LinkleriYukleAsync(false);
                }
                else if (su != null && su.KaynakAdi == _linkKaynagi && su.SonTarama != _linkSonTarama
                         && DateTime.Now - _sonLinkYukleme > TimeSpan.FromSeconds(20))
                {
                    await LinkleriYukleAsync(true);
                }
            }
            catch (Exception ex)
            {
                // Read or binding errors go to the status line, and the next tick tries again.
                lblDurum.Text = "Siteler okunamadı: " + ex.Message;
            }
            finally
            {
                _yukleniyor = false;
            }
        }

        /// <summary>
        /// With zorla false, returns early when the selected source's products are already shown;
        /// forced calls always reload.
        /// </summary>
        async Task LinkleriYukleAsync(bool zorla)
        {
            var kaynak = SeciliKaynak;
            if (string.IsNullOrEmpty(kaynak))
            {
                return;
            }
            if (!zorla && kaynak == _linkKaynagi)
            {
                return;
            }

            // Seçili kaynak yenilenirken tablo başa sarmasın, seçim ve kaydırma
            // yerinde kalsın
            var ayniKaynak = kaynak == _linkKaynagi;
            // State is recorded before the await, so a non-forced call during the load sees this
            // source as shown, and the 20-second interval counts from the load's start.
            _linkKaynagi = kaynak;
            var ozet = _ozetler.FirstOrDefault(o => o.KaynakAdi == kaynak);
            _linkSonTarama = ozet != null ? ozet.SonTarama : null;
            _sonLinkYukleme = DateTime.Now;
            // Re-enabled in finally unless the form is gone, so a manual refresh cannot start
            // while one is pending.
            btnLinkYenile.Enabled = false;

            try
            {
                var tablo = await Task.Run(() => WebBotVeri.Linkler(kaynak));
                // A slow result is dropped if another site was selected meanwhile: selecting A
                // then B, A's table arriving after B is current is discarded.
                if (IsDisposed || kaynak != SeciliKaynak)
                {
                    return;
                }

                // Scroll position and current row carry over only when the same source is
                // reloaded; a new source starts at the top.
                var kayan = ayniKaynak ? gridLinkler.FirstDisplayedScrollingRowIndex : -1;
                var secili = ayniKaynak && gridLinkler.CurrentRow != null ? gridLinkler.CurrentRow.Index : -1;

                gridLinkler.DataSource = tablo;
                // These two long columns get fixed widths, 340 and 260 px, instead of the grid's
                // displayed-cells sizing.
                foreach (var kolon in new[] { "Link", "Ürün Adı" })
                {
                    if (gridLinkler.Columns.Contains(kolon))
                    {
                        gridLinkler.Columns[kolon].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                        gridLinkler.Columns[kolon].Width = kolon == "Link" ? 340 : 260;
                    }
                }

                // Bounds checks are needed because the new table can have fewer rows than the old
                // one.
                if (secili >= 0 && secili < gridLinkler.Rows.Count)
                {
                    gridLinkler.CurrentCell = gridLinkler.Rows[secili].Cells[0];
                }
                if (kayan >= 0 && kayan < gridLinkler.Rows.Count)
                {
                    gridLinkler.FirstDisplayedScrollingRowIndex = kayan;
                }

                // Counts rows per status, largest group first; an empty status is shown as "?".
                // For example 3 rows "OK" and 1 empty row give "OK: 3   ?: 1".
                var dokum = tablo.Rows.Cast<DataRow>().GroupBy(r => Convert.ToString(r["Durum"]))
                                 .OrderByDescending(g => g.Count())
                                 .Select(g => (g.Key.Length == 0 ? "?" : g.Key) + ": " + g.Count());
                lblLinkOzet.Text = kaynak + " — " + tablo.Rows.Count + " ürün   "
                                 + string.Join("   ", dokum) + "   (çift tıklayınca ürünün sayfası açılır)";
            }
            catch (Exception ex)
            {
                // A missing Durum column or a failed read also lands here, leaving the previous
                // table in the grid.
                lblLinkOzet.Text = "Linkler okunamadı: " + ex.Message;
            }
            finally
            {
                if (!IsDisposed)
                {
                    btnLinkYenile.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Opens the setup window without blocking, owned by this form; when it closes, clearing
        /// _linkKaynagi makes the following site load reload the product list, since the selected
        /// source no longer matches.
        /// </summary>
        void KurulumAc(WebBotAyar ayar)
        {
            var pencere = new WebBot_kurulum(ayar);
            pencere.FormClosed += async (s, e) =>
            {
                if (IsDisposed)
                {
                    return;
                }
                _linkKaynagi = null;
                await SiteleriYukleAsync();
            };
            pencere.Show(this);
        }

        /// <summary>
        /// Loads the selected site's settings on a worker thread and opens the setup window for
        /// editing; a read error only updates the status line, and a null result opens nothing.
        /// </summary>
        async Task DuzenleAsync()
        {
            var kaynak = SeciliKaynak;
            if (string.IsNullOrEmpty(kaynak))
            {
                return;
            }
            WebBotAyar ayar;
            try
            {
                ayar = await Task.Run(() => WebBotVeri.AyarGetir(kaynak));
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    lblDurum.Text = "Ayarlar okunamadı: " + ex.Message;
                }
                return;
            }
            if (ayar == null)
            {
                return;
            }
            KurulumAc(ayar);
        }

        /// <summary>
        /// Asks the engine to rescan the selected site now, then refreshes the site list so the new
        /// state shows.
        /// </summary>
        async Task TaraAsync()
        {
            var kaynak = SeciliKaynak;
            if (string.IsNullOrEmpty(kaynak))
            {
                return;
            }

            await WebBotMotoru.HemenTaraAsync(kaynak);
            lblDurum.Text = kaynak + ": eklenen ürünlerin fiyat ve stoğu sırayla yeniden okunacak.";
            await SiteleriYukleAsync();
        }

        /// <summary>
        /// Flips the active flag based on the last loaded summary and saves it on a worker thread;
        /// on failure the status line shows the error and no reload happens.
        /// </summary>
        async Task AktifDegistirAsync()
        {
            var kaynak = SeciliKaynak;
            var ozet = _ozetler.FirstOrDefault(o => o.KaynakAdi == kaynak);
            if (ozet == null)
            {
                return;
            }
            var yeni = !ozet.Aktif;
            try
            {
                await Task.Run(() => WebBotVeri.AktifYap(kaynak, yeni));
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    lblDurum.Text = kaynak + ": durum kaydedilemedi: " + ex.Message;
                }
                return;
            }
            // Bot yalnızca başlatılınca uyandırılır, durdurulunca değil.
            if (yeni)
            {
                // The engine is woken only when a site is started.
                WebBotMotoru.Uyandir();
            }
            await SiteleriYukleAsync();
        }
    }
}
