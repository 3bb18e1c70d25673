/*
 * Shows, in a read-only grid, the rows of the SQLite table hb_esitleme_sonuc, filtered by store,
 * status, time range and a search text. The constructor builds the controls and prepares the
 * tables. On Load it fills the store and status dropdowns from the values stored in the table,
 * then runs the query. Any filter change calls Yenile, which builds a parameterised WHERE clause,
 * loads a fresh DataTable, binds it and writes per-status counts to the summary label; each bind
 * then recolours rows by status text. A button asks the main form to resolve pending uploads, then
 * reloads the filters and the list.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Hepsiburada güncelleme koşularında güncellenemeyen ürünleri kalıcı kayıttan
    /// (hb_esitleme_sonuc) listeler. Mağaza, sebep ve zaman ile süzülür; SKU, ürün adı
    /// ve açıklama içinde arama yapılabilir.
    /// </summary>
    public class Hb_gonderim_sonuclari : Form
    {
        /// <summary>
        /// May be null when the window is opened without a main form; only the pending-query button
        /// needs it and it checks for null.
        /// </summary>
        private readonly Ana_form _anaForm;
        private DataGridView dgv;
        private ComboBox cmbMagaza;
        private ComboBox cmbSebep;
        private ComboBox cmbZaman;
        private TextBox txtAra;
        private Label lblOzet;
        private Button btnYenile;
        private Button btnBekleyenleriSorgula;
        /// <summary>
        /// Replaced on every Yenile call; the grid is bound to it and the summary counts its rows.
        /// </summary>
        private DataTable _tablo;

        public Hb_gonderim_sonuclari(Ana_form anaForm = null)
        {
            _anaForm = anaForm;
            ArayuzKur();
            // Runs before the Load handler, so the first queries on Load find the tables already
            // prepared.
            HepsiburadaEsitlemeDb.TablolariHazirla();
            Load += (s, e) => { FiltreleriDoldur(); Yenile(); };
        }

        private void ArayuzKur()
        {
            Text = "Hepsiburada Gönderim Sonuçları";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 760);
            MinimumSize = new Size(900, 520);

            Panel ust = new Panel { Dock = DockStyle.Top, Height = 96, Padding = new Padding(12, 10, 12, 6) };
            FlowLayoutPanel satir1 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };

            satir1.Controls.Add(new Label { Text = "Mağaza:", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
            cmbMagaza = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            cmbMagaza.SelectedIndexChanged += (s, e) => Yenile();
            satir1.Controls.Add(cmbMagaza);

            satir1.Controls.Add(new Label { Text = "Sebep:", AutoSize = true, Margin = new Padding(14, 7, 6, 0) });
            cmbSebep = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            cmbSebep.SelectedIndexChanged += (s, e) => Yenile();
            satir1.Controls.Add(cmbSebep);

            satir1.Controls.Add(new Label { Text = "Zaman:", AutoSize = true, Margin = new Padding(14, 7, 6, 0) });
            cmbZaman = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            cmbZaman.Items.AddRange(new object[] { "Son koşu", "Bugün", "Son 7 gün", "Son 30 gün", "Hepsi (6 ay)" });
            // Set before the handler below is attached, so it does not start a query during
            // construction, while the other dropdowns are still empty.
            cmbZaman.SelectedIndex = 0;
            cmbZaman.SelectedIndexChanged += (s, e) => Yenile();
            satir1.Controls.Add(cmbZaman);

            satir1.Controls.Add(new Label { Text = "Ara:", AutoSize = true, Margin = new Padding(14, 7, 6, 0) });
            txtAra = new TextBox { Width = 200 };
            // Every keystroke re-runs the full database query.
            txtAra.TextChanged += (s, e) => Yenile();
            satir1.Controls.Add(txtAra);

            btnYenile = new Button { Text = "Yenile", Width = 90, Height = 26, Margin = new Padding(12, 2, 0, 0) };
            // Refills the dropdowns as well as the list, so stores and statuses written since the
            // window opened appear.
            btnYenile.Click += (s, e) => { FiltreleriDoldur(); Yenile(); };
            satir1.Controls.Add(btnYenile);

            btnBekleyenleriSorgula = new Button { Text = "Bekleyenleri Şimdi Sorgula", Width = 165, Height = 26, Margin = new Padding(6, 2, 0, 0) };
            btnBekleyenleriSorgula.Click += async (s, e) => await BekleyenleriSorgulaAsync();
            satir1.Controls.Add(btnBekleyenleriSorgula);

            lblOzet = new Label { Dock = DockStyle.Bottom, Height = 30, ForeColor = Color.DimGray, Text = "Güncellenemeyen ürünler sebebiyle listelenir." };
            Label lblBilgi = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 22,
                ForeColor = Color.DimGray,
                Text = "Kapsam: \"Tam Stok + Fiyat Güncelleme (karşılaştırmalı)\" koşuları ve Envanter ekranından yapılan gönderimler. Kayıtlar 6 ay saklanır."
            };

            ust.Controls.Add(lblOzet);
            ust.Controls.Add(lblBilgi);
            ust.Controls.Add(satir1);

            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
            // A new DataSource recreates the grid rows, so colours are reapplied after every bind
            // rather than once.
            dgv.DataBindingComplete += (s, e) => Renklendir();

            // The Fill grid is added before the top panel so the panel docks first and the grid
            // takes only the remaining space.
            Controls.Add(dgv);
            Controls.Add(ust);
        }

        private void FiltreleriDoldur()
        {
            // Current selections are saved as text before the lists are cleared, so SeciliyeDon
            // can restore them afterwards.
            string magaza = cmbMagaza.SelectedItem?.ToString();
            string sebep = cmbSebep.SelectedItem?.ToString();

            cmbMagaza.Items.Clear();
            cmbMagaza.Items.Add("(tüm mağazalar)");
            cmbSebep.Items.Clear();
            cmbSebep.Items.Add("(tüm sebepler)");

            try
            {
                using (var baglanti = new SQLiteConnection(HepsiburadaEsitlemeDb.Baglanti))
                {
                    baglanti.Open();
                    using (var komut = new SQLiteCommand("SELECT DISTINCT magaza FROM hb_esitleme_sonuc ORDER BY magaza;", baglanti))
                    using (var okuyucu = komut.ExecuteReader())
                        while (okuyucu.Read())
                        {
                            string m = okuyucu["magaza"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(m)) cmbMagaza.Items.Add(m);
                        }

                    // Statuses are ordered by frequency and shown as the status, two spaces, then
                    // the count in parentheses. Yenile strips this suffix again before filtering.
                    using (var komut = new SQLiteCommand("SELECT durum, COUNT(*) adet FROM hb_esitleme_sonuc GROUP BY durum ORDER BY adet DESC;", baglanti))
                    using (var okuyucu = komut.ExecuteReader())
                        while (okuyucu.Read())
                        {
                            string durum = okuyucu["durum"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(durum))
                                cmbSebep.Items.Add(durum + "  (" + okuyucu["adet"] + ")");
                        }
                }
            }
            catch (Exception ex)
            {
                // On failure both dropdowns keep only their "all" entry.
                lblOzet.Text = "Kayıtlar okunamadı: " + ex.Message;
            }

            // Setting SelectedIndex can raise SelectedIndexChanged and so call Yenile. A status
            // item's text includes its count, so after the count changes, for example from "X
            // (12)" to "X  (13)", the old text no longer matches and the status filter falls back
            // to "all".
            cmbMagaza.SelectedIndex = SeciliyeDon(cmbMagaza, magaza);
            cmbSebep.SelectedIndex = SeciliyeDon(cmbSebep, sebep);
        }

        /// <summary>
        /// Returns the index of the item whose text equals the old selection. Otherwise it returns
        /// 0 (the "all" entry), or -1 if the list is empty.
        /// </summary>
        private static int SeciliyeDon(ComboBox kutu, string eski)
        {
            if (!string.IsNullOrWhiteSpace(eski))
            {
                int i = kutu.Items.IndexOf(eski);
                if (i >= 0) return i;
            }
            return kutu.Items.Count > 0 ? 0 : -1;
        }

        private void Yenile()
        {
            try
            {
                var kosullar = new System.Collections.Generic.List<string>();
                var parametreler = new System.Collections.Generic.Dictionary<string, object>();

                // Index 0 is the "all" placeholder, so only a higher index adds a store condition.
                string magaza = cmbMagaza.SelectedIndex > 0 ? cmbMagaza.SelectedItem.ToString() : null;
                if (magaza != null)
                {
                    kosullar.Add("s.magaza = @m");
                    parametreler["@m"] = magaza;
                }
                if (cmbSebep.SelectedIndex > 0)
                {
                    string ham = cmbSebep.SelectedItem.ToString();
                    // LastIndexOf removes only the final count suffix, so "X  (12)" yields "X". A
                    // status text that itself contains two spaces and "(" keeps that part.
                    int parantezAcilis = ham.LastIndexOf("  (", StringComparison.Ordinal);
                    string durum = parantezAcilis > 0 ? ham.Substring(0, parantezAcilis) : ham;
                    kosullar.Add("s.durum = @d");
                    parametreler["@d"] = durum;
                }

                switch (cmbZaman.SelectedIndex)
                {
                    case 0: // Son koşu — seçili mağaza için (ya da genel) en büyük koşu kimliği
                        // Reuses @m so the subquery picks the latest run of the selected store.
                        // With no store chosen it picks the highest run id across all stores.
                        kosullar.Add("s.kosu_id = (SELECT MAX(kosu_id) FROM hb_esitleme_sonuc" + (magaza != null ? " WHERE magaza = @m" : "") + ")");
                        break;
                    case 1:
                        kosullar.Add("date(s.tarih) = date('now','localtime')");
                        break;
                    case 2:
                        kosullar.Add("s.tarih >= datetime('now','localtime','-7 days')");
                        break;
                    case 3:
                        kosullar.Add("s.tarih >= datetime('now','localtime','-30 days')");
                        // Index 4 adds no time condition, so the list covers everything the table
                        // still holds.
                        break;
                }

                string arama = (txtAra.Text ?? "").Trim();
                if (arama.Length > 0)
                {
                    kosullar.Add("(s.sku LIKE @a OR s.urun_adi LIKE @a OR s.hata_mesaji LIKE @a)");
                    // The text is wrapped in % on both sides for a contains-match; a % or _ typed
                    // by the user also acts as a LIKE wildcard.
                    parametreler["@a"] = "%" + arama + "%";
                }

                // The aliases become the grid column headers. Renklendir and the summary look up
                // the "Sebep" alias, so renaming it breaks both. Results are newest first by id
                // and capped at 20000 rows.
                string sorgu = @"
SELECT s.tarih AS 'Tarih', s.magaza AS 'Mağaza', s.tedarikci AS 'Tedarikçi',
       s.sku AS 'Gönderilen Kod (SKU)', s.urun_adi AS 'Ürün',
       s.bizdeki_stok AS 'Bizdeki Stok', s.bizdeki_fiyat AS 'Bizdeki Fiyat',
       s.durum AS 'Sebep', s.hata_mesaji AS 'Açıklama', s.upload_id AS 'Takip No'
FROM hb_esitleme_sonuc s" + (kosullar.Count > 0 ? " WHERE " + string.Join(" AND ", kosullar) : "") + @" ORDER BY s.id DESC LIMIT 20000;";

                _tablo = new DataTable();
                using (var baglanti = new SQLiteConnection(HepsiburadaEsitlemeDb.Baglanti))
                {
                    baglanti.Open();
                    using (var komut = new SQLiteCommand(sorgu, baglanti))
                    {
                        // Only parameters whose conditions were added are bound. @m serves both
                        // the store filter and the last-run subquery.
                        foreach (var p in parametreler)
                            komut.Parameters.AddWithValue(p.Key, p.Value);
                        using (var adaptor = new SQLiteDataAdapter(komut))
                            adaptor.Fill(_tablo);
                    }
                }

                dgv.DataSource = _tablo;

                // Listelenen kayıtların sebep dağılımı özeti.
                var dağılım = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow satır in _tablo.Rows)
                {
                    string durum = satır["Sebep"]?.ToString() ?? "?";
                    // Counts rows per status, ignoring case. For example, three rows with status A
                    // and one with B give the label "4 kayıt  |  A: 3   B: 1".
                    dağılım[durum] = dağılım.TryGetValue(durum, out int adet) ? adet + 1 : 1;
                }
                var özet = new System.Collections.Generic.List<string>();
                foreach (var kvp in dağılım)
                    özet.Add(kvp.Key + ": " + kvp.Value);
                lblOzet.Text = _tablo.Rows.Count + " kayıt" + (özet.Count > 0 ? "  |  " + string.Join("   ", özet) : "");
            }
            catch (Exception ex)
            {
                // If the fill fails, the grid keeps its previous DataSource while the label shows
                // the error.
                lblOzet.Text = "Sorgu hatası: " + ex.Message;
            }
        }

        private void Renklendir()
        {
            foreach (DataGridViewRow satır in dgv.Rows)
            {
                // The first matching keyword wins, so a status containing both "kampanya" and
                // "kilit" is coloured orange.
                string sebep = (satır.Cells["Sebep"]?.Value?.ToString() ?? "").ToLowerInvariant();
                if (sebep.Contains("kampanya"))
                    satır.DefaultCellStyle.ForeColor = Color.DarkOrange;
                else if (sebep.Contains("bekleniyor"))
                    satır.DefaultCellStyle.ForeColor = Color.DimGray;
                else if (sebep.Contains("kilit"))
                    satır.DefaultCellStyle.ForeColor = Color.SaddleBrown;
                else
                    satır.DefaultCellStyle.ForeColor = Color.Firebrick;
            }
        }

        /// <summary>
        /// Sonucu henüz alınmamış gönderimleri beklemeden Hepsiburada'ya sorar ve listeyi yeniler.
        /// </summary>
        private async Task BekleyenleriSorgulaAsync()
        {
            // The pending query runs through the main form, so without one the method stops after
            // the notice.
            if (_anaForm == null)
            {
                MessageBox.Show("Bu pencere ana ekrandan açılmalı.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Disabled while awaiting so repeated clicks cannot start overlapping queries.
            btnBekleyenleriSorgula.Enabled = false;
            string eskiOzet = lblOzet.Text;
            lblOzet.Text = "Bekleyen gönderimler Hepsiburada'ya soruluyor...";
            try
            {
                // Item1 is the number of uploads whose result was received and Item2 the number of
                // batches still processing. The call passes null as its first argument and cannot
                // be cancelled.
                var sonuc = await _anaForm.HbBekleyenleriCozAsync(null, CancellationToken.None);
                string mesaj = sonuc.Item1 + " gönderimin sonucu alındı" +
                    (sonuc.Item2 > 0 ? ", " + sonuc.Item2 + " parti Hepsiburada'da hâlâ işleniyor (koşu sonunda kendiliğinden tekrar sorulur)." : ".");
                // Resolved uploads can add statuses, change counts or change rows, so the
                // dropdowns are refilled before the list is reloaded.
                FiltreleriDoldur();
                Yenile();
                MessageBox.Show(mesaj, "Bekleyen sonuçlar", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The old summary is restored only on error; on success Yenile has already
                // rewritten it.
                lblOzet.Text = eskiOzet;
                MessageBox.Show("Sorgulanamadı: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Re-enabled on both success and failure.
                btnBekleyenleriSorgula.Enabled = true;
            }
        }
    }
}
