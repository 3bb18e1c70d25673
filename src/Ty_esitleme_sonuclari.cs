/*
 * Shows a filterable grid of the Trendyol stock and price update results stored in the local
 * SQLite table ty_esitleme_sonuc. On load it prepares the tables, fills the store and status
 * drop-downs, and then runs the first query. Every filter change, and each debounced keystroke in
 * the search box, goes through YenileAsync. YenileAsync reads rows on a worker thread, binds them
 * to the grid and writes a per-status summary. The shared counter _sorguNo lets only the most
 * recent query touch the screen. A separate button asks the main form to resolve pending batches
 * and then reloads both the filters and the grid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Trendyol'a gönderilen stok/fiyat güncellemelerinin AYRıNTılı sonucu.
    /// </summary>
    public class Ty_esitleme_sonuclari : Form
    {
        /// <summary>
        /// May be null when the window is opened without a main form; only the pending-batch button
        /// depends on it.
        /// </summary>
        private readonly Ana_form _anaForm;
        private ComboBox cmbMagaza, cmbDurum, cmbZaman;
        private TextBox txtAra;
        private Button btnYenile, btnBekleyenler;
        private Label lblOzet, lblKapsam;
        private DataGridView dgv;
        private TableLayoutPanel ust;
        /// <summary>
        /// Query sequence number. Each YenileAsync takes a new value, and FiltreleriDoldurAsync
        /// also bumps it, so a slower query that finishes late sees a newer number and discards its
        /// result.
        /// </summary>
        private int _sorguNo;
        /// <summary>
        /// Debounce timer for the search box: each keystroke restarts the 400 ms countdown, so a
        /// query runs only after typing pauses.
        /// </summary>
        private Timer _aramaGecikmesi;

        public Ty_esitleme_sonuclari(Ana_form anaForm = null)
        {
            _anaForm = anaForm;
            ArayuzKur();
            Load += async (s, e) =>
            {
                // Table preparation errors are swallowed here; if the table is unusable, the later
                // reads report the failure in the summary label instead.
                try { await System.Threading.Tasks.Task.Run(() => TrendyolEsitlemeDb.TablolariHazirla()); } catch { }
                // Filters must be filled first: YenileAsync returns immediately while either combo
                // box is empty.
                await FiltreleriDoldurAsync();
                await YenileAsync();
            };
        }

        private void ArayuzKur()
        {
            Text = "Trendyol Stok/Fiyat Güncelleme Sonuçları";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1300, 760);
            MinimumSize = new Size(640, 420);

            ust = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Padding = new Padding(10, 8, 10, 4)
            };
            ust.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            var s1 = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true
            };
            s1.Controls.Add(Etiket("Mağaza:"));
            cmbMagaza = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            cmbMagaza.SelectedIndexChanged += async (s, e) => await YenileAsync();
            s1.Controls.Add(cmbMagaza);
            s1.Controls.Add(Etiket("Durum:"));
            cmbDurum = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            cmbDurum.SelectedIndexChanged += async (s, e) => await YenileAsync();
            s1.Controls.Add(cmbDurum);
            s1.Controls.Add(Etiket("Zaman:"));
            cmbZaman = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
            // The index order matters: YenileAsync maps index 0 to the last run, 1 to today, 2 and
            // 3 to the 7- and 30-day windows, and 4 to no date condition at all.
            cmbZaman.Items.AddRange(new object[] { "Son çalıştırma", "Bugün", "Son 7 gün", "Son 30 gün", "Hepsi (6 ay)" });
            // This is set before the handler below is attached, so it does not trigger a query
            // during construction.
            cmbZaman.SelectedIndex = 0;
            cmbZaman.SelectedIndexChanged += async (s, e) => await YenileAsync();
            s1.Controls.Add(cmbZaman);
            s1.Controls.Add(Etiket("Ara:"));
            txtAra = new TextBox { Width = 200 };
            _aramaGecikmesi = new Timer { Interval = 400 };
            _aramaGecikmesi.Tick += async (s, e) => { _aramaGecikmesi.Stop(); await YenileAsync(); };
            // Stopping before starting resets the interval, so typing "abc" quickly produces a
            // single query 400 ms after the last letter.
            txtAra.TextChanged += (s, e) => { _aramaGecikmesi.Stop(); _aramaGecikmesi.Start(); };
            s1.Controls.Add(txtAra);

            btnYenile = new Button { Text = "Yenile", AutoSize = true, Margin = new Padding(12, 2, 0, 2) };
            // The filters are rebuilt first so that new stores and fresh status counts appear
            // before the grid is reloaded.
            btnYenile.Click += async (s, e) => { await FiltreleriDoldurAsync(); await YenileAsync(); };
            s1.Controls.Add(btnYenile);

            btnBekleyenler = new Button { Text = "Bekleyen Sonuçları Şimdi Sorgula", AutoSize = true, Margin = new Padding(6, 2, 0, 2) };
            btnBekleyenler.Click += async (s, e) => await BekleyenleriSorgulaAsync();
            s1.Controls.Add(btnBekleyenler);

            lblKapsam = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 6, 3, 0),
                Text = "Kapsam: Trendyol > \"Tam Stok + Fiyat Güncelleme (karşılaştırmalı)\" ve Envanter ekranından yapılan gönderimler. Zaten güncel olan ürünler listelenmez. Kayıtlar 6 ay saklanır. Trendyol parti sonuçlarını yalnız 4 saat gösterir."
            };
            lblOzet = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 4, 3, 4),
                Text = "Yükleniyor..."
            };

            ust.Controls.Add(s1, 0, 0);
            ust.Controls.Add(lblKapsam, 0, 1);
            ust.Controls.Add(lblOzet, 0, 2);
            ust.SizeChanged += (s, e) => EtiketGenislikleriniAyarla();
            Shown += (s, e) => EtiketGenislikleriniAyarla();

            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
                BackgroundColor = Color.White
            };
            dgv.CellFormatting += Dgv_CellFormatting;

            // The Fill-docked grid is added before the Top-docked panel, so the grid takes only
            // the space left below the filter area.
            Controls.Add(dgv);
            Controls.Add(ust);
        }

        private static Label Etiket(string metin)
        {
            return new Label
            {
                Text = metin,
                AutoSize = true,
                Margin = new Padding(10, 7, 4, 0)
            };
        }

        private void EtiketGenislikleriniAyarla()
        {
            // Keeps the label width at least 200 pixels and otherwise matches the panel's inner
            // width. The zero height in MaximumSize leaves height unlimited, so long text wraps
            // onto more lines instead of widening the form.
            int genislik = Math.Max(200, ust.ClientSize.Width - ust.Padding.Horizontal - 10);
            lblKapsam.MaximumSize = new Size(genislik, 0);
            lblOzet.MaximumSize = new Size(genislik, 0);
        }

        /// <summary>
        /// Rebuilds both drop-downs from the distinct stores and from status counts in the
        /// database. It then restores the previous selections where they still exist.
        /// </summary>
        private async Task FiltreleriDoldurAsync()
        {
            // The current selections are captured before Clear so they can be restored afterwards.
            string seciliMagaza = cmbMagaza.SelectedItem?.ToString();
            string seciliDurum = cmbDurum.SelectedItem?.ToString();
            var magazalar = new List<string>();
            var durumlar = new List<string>();
            string hata = null;
            await Task.Run(() =>
            {
                try
                {
                    using (var con = new System.Data.SQLite.SQLiteConnection(TrendyolEsitlemeDb.Baglanti))
                    {
                        con.Open();
                        using (var c = new System.Data.SQLite.SQLiteCommand(
                            "SELECT DISTINCT magaza FROM ty_esitleme_sonuc ORDER BY magaza;", con))
                        using (var r = c.ExecuteReader())
                            while (r.Read())
                            {
                                string v = r["magaza"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(v)) magazalar.Add(v);
                            }

                        using (var c = new System.Data.SQLite.SQLiteCommand(
                            "SELECT durum, COUNT(*) adet FROM ty_esitleme_sonuc GROUP BY durum ORDER BY adet DESC;", con))
                        using (var r = c.ExecuteReader())
                            while (r.Read())
                            {
                                string v = r["durum"]?.ToString();
                                // Items carry their count, for example "Güncellendi  (412)". The
                                // two-space separator is what DurumAdi later strips.
                                if (!string.IsNullOrWhiteSpace(v)) durumlar.Add(v + "  (" + r["adet"] + ")");
                            }
                    }
                }
                catch (Exception ex) { hata = ex.Message; }
            });
            // The form may have closed during the background read; touching its controls then
            // would fail.
            if (IsDisposed) return;

            // Reselecting items below fires SelectedIndexChanged, which starts new queries. The
            // bump makes any query that was already running before the rebuild discard its
            // now-stale result.
            _sorguNo++;
            cmbMagaza.Items.Clear();
            // Index 0 is always the "all" entry; YenileAsync treats index 0 as no filter.
            cmbMagaza.Items.Add("(tüm mağazalar)");
            foreach (var m in magazalar) cmbMagaza.Items.Add(m);
            cmbDurum.Items.Clear();
            cmbDurum.Items.Add("(tüm durumlar)");
            foreach (var d in durumlar) cmbDurum.Items.Add(d);

            cmbMagaza.SelectedIndex = SeciliyeDon(cmbMagaza, seciliMagaza);
            // Status items are compared without their counts, because the counts change between
            // refreshes while the status name stays the same.
            cmbDurum.SelectedIndex = SeciliyeDon(cmbDurum, seciliDurum, sayiyiYoksay: true);
            Ty_envanter_merkezi.AcilirGenislikAyarla(cmbMagaza);
            Ty_envanter_merkezi.AcilirGenislikAyarla(cmbDurum);

            if (hata != null)
                lblOzet.Text = "Kayıtlar okunamadı: " + hata;
        }

        /// <summary>
        /// Returns the index of the entry equal to the old text, or 0 (the "all" entry) when it is
        /// gone, or -1 if the box is empty.
        /// </summary>
        private static int SeciliyeDon(ComboBox kutu, string eski, bool sayiyiYoksay = false)
        {
            if (!string.IsNullOrWhiteSpace(eski))
            {
                string aranan = sayiyiYoksay ? DurumAdi(eski) : eski;
                for (int i = 0; i < kutu.Items.Count; i++)
                {
                    string o = kutu.Items[i].ToString();
                    if ((sayiyiYoksay ? DurumAdi(o) : o) == aranan) return i;
                }
            }
            return kutu.Items.Count > 0 ? 0 : -1;
        }

        /// <summary>Durum listesindeki "Madde (412)" gösterimini sorgu için temiz Madde'ye çevirir.</summary>
        private static string DurumAdi(string kutudaki)
        {
            // Example: "Güncellendi  (412)" gives "Güncellendi". The check i > 0 leaves text
            // without the separator unchanged.
            int i = kutudaki.LastIndexOf("  (", StringComparison.Ordinal);
            return i > 0 ? kutudaki.Substring(0, i) : kutudaki;
        }

        private async Task YenileAsync()
        {
            // Queries are skipped until both filter lists are filled, and skipped after the form
            // is closed.
            if (IsDisposed || cmbMagaza.Items.Count == 0 || cmbDurum.Items.Count == 0)
                return;
            // This call's own ticket. A newer call, or a filter rebuild, makes it stale.
            int benimNo = ++_sorguNo;
            // Filter values are read on the UI thread, because the worker thread below must not
            // touch controls.
            string magaza = cmbMagaza.SelectedIndex > 0 ? cmbMagaza.SelectedItem.ToString() : null;
            string durum = cmbDurum.SelectedIndex > 0 ? DurumAdi(cmbDurum.SelectedItem.ToString()) : null;
            int zaman = cmbZaman.SelectedIndex;
            string arama = (txtAra.Text ?? "").Trim();
            lblOzet.Text = "Yükleniyor...";

            // 20.000 satır ekrana ve belleğe her yeniden çizimde yüklenmesin diye üst sınır var.
            DataTable tablo = null;
            string hata = null;
            await Task.Run(() =>
            {
                try
                {
                    var kosul = new List<string>();
                    var pr = new Dictionary<string, object>();
                    if (magaza != null) { kosul.Add("s.magaza = @m"); pr["@m"] = magaza; }
                    if (durum != null) { kosul.Add("s.durum = @d"); pr["@d"] = durum; }
                    switch (zaman)
                    {
                        case 0:
                            // "Last run" means the highest calistirma value. When a store is
                            // chosen, the subquery reuses @m so it picks that store's latest run
                            // rather than the global one.
                            kosul.Add("s.calistirma = (SELECT MAX(calistirma) FROM ty_esitleme_sonuc" + (magaza != null ? " WHERE magaza = @m" : "") + ")");
                            break;
                        case 1: kosul.Add("date(s.tarih) = date('now','localtime')"); break;
                        case 2: kosul.Add("s.tarih >= datetime('now','localtime','-7 days')"); break;
                        case 3: kosul.Add("s.tarih >= datetime('now','localtime','-30 days')"); break;
                    }
                    // Wrapping the text in % gives a substring match across barcode, product code,
                    // error text and supplier. Any % or _ typed by the user also acts as a LIKE
                    // wildcard.
                    if (arama.Length > 0)
                    {
                        kosul.Add("(s.barkod LIKE @a OR s.urun_kodu LIKE @a OR s.hata_mesaji LIKE @a OR s.tedarikci LIKE @a)");
                        pr["@a"] = "%" + arama + "%";
                    }
                    string sql = @"
SELECT s.tarih AS 'Tarih', s.magaza AS 'Mağaza', s.tedarikci AS 'Tedarikçi',
       s.barkod AS 'Barkod', s.urun_kodu AS 'Ürün Kodu', s.islem AS 'İşlem',
       s.ty_stok AS 'Trendyol Stok', s.hedef_stok AS 'Hedef Stok',
       s.ty_fiyat AS 'Trendyol Fiyat', s.hedef_fiyat AS 'Hedef Fiyat',
       s.ty_liste AS 'Trendyol Liste F.', s.hedef_liste AS 'Hedef Liste F.',
       s.durum AS 'Durum', s.hata_mesaji AS 'Açıklama', s.batch_id AS 'Takip No'
FROM ty_esitleme_sonuc s" + (kosul.Count > 0 ? " WHERE " + string.Join(" AND ", kosul) : "") +
                        " ORDER BY s.id DESC LIMIT 20000;";
                    var t = new DataTable();
                    using (var con = new System.Data.SQLite.SQLiteConnection(TrendyolEsitlemeDb.Baglanti))
                    {
                        con.Open();
                        using (var c = new System.Data.SQLite.SQLiteCommand(sql, con))
                        {
                            // All user values are passed as parameters; only fixed condition
                            // fragments are concatenated into the SQL.
                            foreach (var p in pr) c.Parameters.AddWithValue(p.Key, p.Value);
                            using (var da = new System.Data.SQLite.SQLiteDataAdapter(c)) da.Fill(t);
                        }
                    }
                    tablo = t;
                }
                catch (Exception ex) { hata = ex.Message; }
            });
            // Stale or orphaned results are dropped silently. The newer query, or the rebuild,
            // owns the summary label.
            if (IsDisposed || benimNo != _sorguNo) return;
            if (hata != null)
            {
                lblOzet.Text = "Sorgu hatası: " + hata;
                return;
            }

            dgv.DataSource = tablo;

            // Dağılım büyük/küçük harf ayrımı yapılmadan toplanır.
            var durumSayisi = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Counts statuses over the loaded rows only, so with the 20,000-row limit the summary
            // describes the shown rows, not the whole table.
            foreach (DataRow row in tablo.Rows)
            {
                string d = row["Durum"]?.ToString() ?? "?";
                int addet;
                // Because of the case-insensitive comparer, "Hata" and "hata" share one key, shown
                // with the spelling seen first.
                durumSayisi[d] = durumSayisi.TryGetValue(d, out addet) ? addet + 1 : 1;
            }
            var oz = new List<string>();
            foreach (var p in durumSayisi) oz.Add(p.Key + ": " + p.Value);

            lblOzet.Text = tablo.Rows.Count + " kayıt"
                + (tablo.Rows.Count >= 20000 ? " (ilk 20.000 gösteriliyor, süzgeç kullanın)" : "")
                + (oz.Count > 0 ? "  |  " + string.Join("   ", oz) : "");
        }

        /// <summary>
        /// Sonuç satırlarını duruma göre renklendirir.
        /// </summary>
        private void Dgv_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Row indexes are resolved through DefaultView, so the colours stay correct after the
            // user sorts by a column header.
            var tablo = dgv.DataSource as DataTable;
            if (tablo == null || e.RowIndex < 0 || e.RowIndex >= tablo.DefaultView.Count) return;
            string durum = (tablo.DefaultView[e.RowIndex]["Durum"]?.ToString() ?? "").ToLowerInvariant();

            Color renk;
            // Check order matters: the KDV-prefixed statuses are handled first. For example, "KDV
            // eksik - gönderildi" turns grey before the later generic "arşiv" and fallback rules
            // are reached.
            if (durum.StartsWith("kdv eksik"))
            {
                renk = durum.Contains("arşive alındı") ? Color.SaddleBrown
                     : durum.Contains("gönderildi") ? Color.DimGray
                     : Color.Firebrick;
            }
            else if (durum.StartsWith("güncellendi")) renk = Color.DarkGreen;
            else if (durum.Contains("kampanya")) renk = Color.DarkOrange;
            else if (durum.Contains("bekleniyor") || durum.Contains("bizde yok")) renk = Color.DimGray;
            else if (durum.Contains("sadece kontrol")) renk = Color.RoyalBlue;
            else if (durum.StartsWith("atlandı") || durum.Contains("kilit") || durum.Contains("arşiv"))
                renk = Color.SaddleBrown;  // Trendyol bu değişikliği bilerek kabul etmiyor
            else renk = Color.Firebrick;  // gerçek hata
            e.CellStyle.ForeColor = renk;
        }

        // ---- Bekleyen partilerin sonucunu sorgula --------------------------------

        private async Task BekleyenleriSorgulaAsync()
        {
            // Resolving batches is done through the main form, so without it the button only
            // informs the user.
            if (_anaForm == null)
            {
                MessageBox.Show("Bu pencere ana ekrandan açılmalı.", "Bilgi",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The button is disabled while the request runs, so a double click cannot start two
            // parallel resolutions.
            btnBekleyenler.Enabled = false;
            lblOzet.Text = "Bekleyen partiler Trendyol'a soruluyor...";
            try
            {
                var sonuc = await System.Threading.Tasks.Task.Run(
                    () => _anaForm.TyBekleyenleriCozAsync(System.Threading.CancellationToken.None, true));
                string mesaj = (sonuc.Item1 == 0 && sonuc.Item2 == 0)
                    ? "Sonucu beklenen parti yok."
                    : sonuc.Item1 + " partinin sonucu alındı" + (sonuc.Item2 > 0 ? ", " + sonuc.Item2 + " parti Trendyol'da hâlâ işleniyor." : ".");
                // The filters and grid are refreshed before the message box, so the new results
                // are already visible when the user reads the message.
                await FiltreleriDoldurAsync();
                await YenileAsync();
                MessageBox.Show(mesaj, "Bekleyen sonuçlar",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Sorgulanamadı: " + ex.Message, "Hata",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The grid is reloaded even after a failure, since some batches may have been
                // written before the error.
                await YenileAsync();
            }
            finally
            {
                // The re-enable is skipped if the form was closed while waiting.
                if (!IsDisposed) btnBekleyenler.Enabled = true;
            }
        }
    }
}
