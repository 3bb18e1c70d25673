/*
 * A WinForms control that lists, for one chosen supplier, the products reported as missing from
 * the current store, lets the user tick them and sends the ticked product codes through a delegate
 * the host supplies. The host fills it with Yukle or empties it with Temizle. All rows live in one
 * DataTable, and FiltreUygula binds the grid to a fresh DataView over it, filtered by supplier and
 * by search text. SayilariGuncelle recomputes the selection count and button states after every
 * change. GonderAsync confirms with the user, awaits Gonderici and writes each result into the
 * Sonuç column, which Dgv_CellFormatting colours; _gonderiyor and MesgulDegisti keep the control
 * and its host in step while a send runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Seçilen tedarikçinin bu mağazada hiç ilanı olmayan ürünlerini listeleyip seçilenleri
    /// mağazaya gönderen ekran.
    /// </summary>
    public class Eksik_urun_paneli : UserControl
    {
        /// <summary>
        /// Optional host callbacks. A null MagazaAdiGetir puts an empty store name in the
        /// confirmation text. A null GonderimEngeli, or one that returns an empty string, allows
        /// the send; any other text is shown to the user and stops the send.
        /// </summary>
        public Func<string> MagazaAdiGetir;
        public Func<string> GonderimEngeli;
        /// <summary>
        /// Optional log box; when it is null, the result and error lines are skipped.
        /// </summary>
        public RichTextBox Gunluk;

        /// <summary>
        /// Tedarikçi adı ve ürün kodlarıyla gönderimi yapıp her kod için sonucu döndürür.
        /// </summary>
        public Func<string, List<string>, IProgress<string>, CancellationToken, Task<Dictionary<string, Ana_form.TopluGonderimSonucu>>> Gonderici;

        private ComboBox cmbTedarikci;
        private TextBox txtAra;
        private Button btnTumunuSec;
        private Button btnSecimiKaldir;
        private Button btnGonder;
        private Button btnDurdur;
        private Label lblBilgi;
        private Label lblUyari;

        private DataGridView dgv;
        private TableLayoutPanel ust;

        /// <summary>
        /// Debounce timer for the search box, so the filter runs once typing pauses rather than on
        /// every keystroke.
        /// </summary>
        private System.Windows.Forms.Timer _aramaGecikmesi;
        /// <summary>
        /// Replaced by a new table on each reset. Any view built on the old table is stale until
        /// FiltreUygula rebinds.
        /// </summary>
        private DataTable _tablo;
        /// <summary>
        /// A new source is created for each send. It is null before the first send, which is why
        /// every cancel call uses ?.
        /// </summary>
        private CancellationTokenSource _iptal;
        /// <summary>
        /// True only while GonderAsync is awaiting the sender; every enabled state in
        /// SayilariGuncelle depends on it.
        /// </summary>
        private bool _gonderiyor;

        public event Action<bool> MesgulDegisti;
        public bool Gonderiyor { get { return _gonderiyor; } }

        /// <summary>
        /// Used only in the confirmation message.
        /// </summary>
        public string PlatformAdi = "";

        public Eksik_urun_paneli()
        {
            ArayuzKur();
            // Creating the table at construction gives FiltreUygula a schema to filter even before
            // the first Yukle.
            TabloyuSifirla();
        }

        // ================================================================ ARAYÜZ

        private void ArayuzKur()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.White;

            ust = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Padding = new Padding(4, 4, 4, 2) };
            ust.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            var s1 = YeniSatir();
            s1.Controls.Add(Etiket("Tedarikçi:", 0));
            cmbTedarikci = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
            cmbTedarikci.SelectedIndexChanged += (s, e) => FiltreUygula();
            s1.Controls.Add(cmbTedarikci);
            s1.Controls.Add(Etiket("Ara (kod / ad):", 14));
            txtAra = new TextBox { Width = 220 };
            _aramaGecikmesi = new System.Windows.Forms.Timer { Interval = 400 };
            // The tick stops the timer first, so each pause in typing triggers exactly one filter.
            _aramaGecikmesi.Tick += (s, e) => { _aramaGecikmesi.Stop(); FiltreUygula(); };
            // Each keystroke restarts the 400 ms wait. Typing "abc" quickly filters once, 400 ms
            // after the "c".
            txtAra.TextChanged += (s, e) => { _aramaGecikmesi.Stop(); _aramaGecikmesi.Start(); };
            s1.Controls.Add(txtAra);

            var s2 = YeniSatir();
            btnTumunuSec = Dugme("Gönderilebilenlerin Hepsini Seç", 0);
            btnTumunuSec.Click += (s, e) => SecimAyarla(true);
            s2.Controls.Add(btnTumunuSec);
            btnSecimiKaldir = Dugme("Seçimi Kaldır", 6);
            btnSecimiKaldir.Click += (s, e) => SecimAyarla(false);
            s2.Controls.Add(btnSecimiKaldir);
            // SayilariGuncelle keeps the count in this caption current, and the button stays
            // disabled until something is ticked.
            btnGonder = Dugme("Seçilenleri Mağazaya Gönder (0)", 18);
            btnGonder.Font = new Font(Font, FontStyle.Bold);
            btnGonder.Enabled = false;
            btnGonder.Click += async (s, e) => await GonderAsync();
            s2.Controls.Add(btnGonder);
            btnDurdur = Dugme("Durdur", 6);
            btnDurdur.Enabled = false;
            // Any exception from Cancel is swallowed, so pressing Stop never raises an error to
            // the user.
            btnDurdur.Click += (s, e) => { try { _iptal?.Cancel(); } catch { } };
            s2.Controls.Add(btnDurdur);

            lblUyari = new Label { AutoSize = true, ForeColor = Color.Firebrick, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 4, 3, 0), Visible = false };
            lblBilgi = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(3, 4, 3, 4),
                Text = "Envanter çekilince, seçilen tedarikçinin NormeRex'de olup bu mağazada hiç ilanı olmayan ürünleri burada listelenir." };

            ust.Controls.Add(s1, 0, 0);
            ust.Controls.Add(s2, 0, 1);
            ust.Controls.Add(lblUyari, 0, 2);
            ust.Controls.Add(lblBilgi, 0, 3);
            // Resizing the top panel recomputes the labels' maximum width so they re-wrap.
            ust.SizeChanged += (s, e) => EtiketGenisligi();

            dgv = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToOrderColumns = true,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White,
                EditMode = DataGridViewEditMode.EditOnEnter
            };
            // Commits a checkbox click at once, so CellValueChanged fires and the count updates
            // without the user leaving the cell.
            dgv.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (dgv.IsCurrentCellDirty) dgv.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            dgv.CellValueChanged += (s, e) => SayilariGuncelle();
            dgv.CellFormatting += Dgv_CellFormatting;
            // Grid binding errors are suppressed and never thrown.
            dgv.DataError += (s, e) => { e.ThrowException = false; };

            // The Fill grid is added before the Top panel. The panel added later is docked first,
            // so the grid fills only the space left below it.
            Controls.Add(dgv);
            Controls.Add(ust);
        }

        private static FlowLayoutPanel YeniSatir()
        {
            return new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                         WrapContents = true, Margin = new Padding(0, 0, 0, 2) };
        }
        private static Label Etiket(string metin, int solBosluk)
        {
            return new Label { Text = metin, AutoSize = true, Margin = new Padding(solBosluk, 8, 4, 0) };
        }
        private static Button Dugme(string metin, int solBosluk)
        {
            return new Button { Text = metin, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                Padding = new Padding(10, 3, 10, 3), Margin = new Padding(solBosluk, 2, 0, 2),
                                UseVisualStyleBackColor = true };
        }

        /// <summary>Bilgi ve uyarı etiketleri panel genişliğinde sarılsın diye en büyük genişlikleri ayarlanır.</summary>
        private void EtiketGenisligi()
        {
            // Example: a client width of 800 with 8 pixels of horizontal padding gives 782. Widths
            // under 200 are raised to 200.
            var genislik = Math.Max(200, ust.ClientSize.Width - ust.Padding.Horizontal - 10);
            // A height of 0 leaves the height unlimited, so long text wraps and the label grows
            // taller.
            lblBilgi.MaximumSize = new Size(genislik, 0);
            lblUyari.MaximumSize = new Size(genislik, 0);
        }

        // ================================================================ VERİ YÜKLEME

        private void TabloyuSifirla()
        {
            // The column order must match the value order in Yukle's Rows.Add. Columns whose names
            // start with "_" are internal: the supplier filter key, a 1/0 sendable flag and the
            // lowercased search text.
            _tablo = new DataTable();
            _tablo.Columns.Add("Seç", typeof(bool));
            _tablo.Columns.Add("Ürün Kodu", typeof(string));
            _tablo.Columns.Add("Ürün Adı", typeof(string));
            _tablo.Columns.Add("Varyant", typeof(int));
            _tablo.Columns.Add("Stok", typeof(int));
            _tablo.Columns.Add("Fiyat", typeof(decimal));
            _tablo.Columns.Add("Not", typeof(string));
            _tablo.Columns.Add("Sonuç", typeof(string));
            _tablo.Columns.Add("_tedarikci", typeof(string));
            _tablo.Columns.Add("_gonderilebilir", typeof(int));
            _tablo.Columns.Add("_arama", typeof(string));
        }

        /// <summary>
        /// Empties the list and the supplier choices and shows the given message, or an empty text
        /// if it is null.
        /// </summary>
        public void Temizle(string bilgi)
        {
            TabloyuSifirla();
            cmbTedarikci.Items.Clear();
            dgv.DataSource = null;
            lblUyari.Visible = false;
            lblBilgi.Text = bilgi ?? "";
            SayilariGuncelle();
        }

        public void Yukle(List<string> tedarikciler, List<Ana_form.EksikUrun> eksikler, string uyari)
        {
            TabloyuSifirla();
            // Suspends notifications and index upkeep while rows are bulk-added; EndLoadData
            // restores them.
            _tablo.BeginLoadData();
            foreach (var e in eksikler ?? new List<Ana_form.EksikUrun>())
            {
                // A product is sendable only when its note is empty. Unsendable rows are shown in
                // grey and skipped by select-all, but the user can still tick them by hand.
                var gonderilebilir = string.IsNullOrEmpty(e.Not);
                // A missing price is stored as DBNull, which shows as an empty cell.
                _tablo.Rows.Add(false, e.UrunKodu, e.Ad, e.VaryantSayisi, e.Stok, e.Fiyat.HasValue ? (object)e.Fiyat.Value : DBNull.Value,
                                e.Not ?? "", "", e.Tedarikci ?? "", gonderilebilir ? 1 : 0, (e.UrunKodu + " " + e.Ad).ToLowerInvariant());
            }
            _tablo.EndLoadData();

            // The current supplier is read before the items are cleared so the same supplier can
            // be reselected after reloading.
            var onceki = SeciliTedarikci();
            cmbTedarikci.Items.Clear();
            // Counts missing products per supplier, ignoring case, with a null supplier counted
            // under "". Example: two rows for "ABC" and one for "abc" give ABC = 3.
            var tedSayilari = (eksikler ?? new List<Ana_form.EksikUrun>()).GroupBy(x => x.Tedarikci ?? "", StringComparer.OrdinalIgnoreCase)
                                 .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            foreach (var t in tedarikciler ?? new List<string>())
            {
                // A supplier with no missing products gets 0, because a failed TryGetValue leaves
                // say at its default.
                tedSayilari.TryGetValue(t, out int say);
                cmbTedarikci.Items.Add(new TedarikciSecenegi { Ad = t, Sayi = say });
            }
            Ty_envanter_merkezi.AcilirGenislikAyarla(cmbTedarikci);

            // Selection order: the previous supplier, otherwise the first with at least one
            // product, otherwise the first item. With no items, nothing is selected.
            var secili = -1;
            for (int i = 0; i < cmbTedarikci.Items.Count; i++)
                if (string.Equals(((TedarikciSecenegi)cmbTedarikci.Items[i]).Ad, onceki, StringComparison.OrdinalIgnoreCase)) { secili = i; break; }
            if (secili < 0) for (int i = 0; i < cmbTedarikci.Items.Count; i++) if (((TedarikciSecenegi)cmbTedarikci.Items[i]).Sayi > 0) { secili = i; break; }
            if (secili < 0 && cmbTedarikci.Items.Count > 0) secili = 0;
            // Clearing the items reset the index to -1, so setting it here fires
            // SelectedIndexChanged and refilters.
            if (secili >= 0) cmbTedarikci.SelectedIndex = secili;

            if (!string.IsNullOrWhiteSpace(uyari))
            {
                lblUyari.Text = uyari;
                lblUyari.Visible = true;
            }
            else
                lblUyari.Visible = false;

            // This text lasts only when there are no suppliers; otherwise FiltreUygula overwrites
            // lblBilgi.
            if (cmbTedarikci.Items.Count == 0)
                lblBilgi.Text = "Bu mağazaya \"Tedarikçi Seç\" ekranından eklenmiş tedarikçi yok.";

            // Called explicitly so the grid is rebound even when no selection event fired, for
            // example with an empty supplier list.
            FiltreUygula();
        }

        private string SeciliTedarikci()
        {
            return (cmbTedarikci.SelectedItem as TedarikciSecenegi)?.Ad;
        }

        /// <summary>
        /// Escapes text for a DataView LIKE pattern: quotes are doubled and [, % and * are wrapped
        /// in brackets. Example: "50%" becomes "50[%]".
        /// </summary>
        private static string Kacis(string s)
        {
            return (s ?? "").Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]");
        }

        private void FiltreUygula()
        {
            var tedarikci = SeciliTedarikci();
            // A null supplier becomes '' and so matches only rows whose supplier is empty.
            var filtreler = new List<string> { "_tedarikci = '" + (tedarikci ?? "").Replace("'", "''") + "'" };
            var arama = (txtAra.Text ?? "").Trim().ToLowerInvariant();
            // The search text is lowercased to match the lowercased code and name in _arama, and
            // matched anywhere within them.
            if (arama.Length > 0) filtreler.Add("_arama LIKE '%" + Kacis(arama) + "%'");

            // A new view is built each time. Ticks are stored in _tablo, so they survive
            // refiltering, but rows hidden by the filter are not counted or sent.
            var view = new DataView(_tablo) { RowFilter = string.Join(" AND ", filtreler) };
            dgv.DataSource = view;

            // Yalnız işaret sütunu düzenlenebilir; iç sütunlar gizlenir.
            foreach (DataGridViewColumn c in dgv.Columns)
            {
                c.ReadOnly = c.Name != "Seç";
                if (c.Name.StartsWith("_")) c.Visible = false;
            }
            // Widths and weights are reapplied after every rebinding.
            if (dgv.Columns.Contains("Seç")) { dgv.Columns["Seç"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None; dgv.Columns["Seç"].Width = 48; }
            foreach (var n in new[] { "Varyant", "Stok", "Fiyat" }) if (dgv.Columns.Contains(n)) dgv.Columns[n].FillWeight = 40;
            if (dgv.Columns.Contains("Ürün Adı")) dgv.Columns["Ürün Adı"].FillWeight = 200;
            if (dgv.Columns.Contains("Not")) dgv.Columns["Not"].FillWeight = 150;
            if (dgv.Columns.Contains("Sonuç")) dgv.Columns["Sonuç"].FillWeight = 220;

            if (cmbTedarikci.Items.Count > 0)
            {
                int g = 0;
                // Counts the visible rows that are not sendable, for the grey note in the summary.
                foreach (DataRowView r in view) if (Convert.ToInt32(r["_gonderilebilir"]) == 0) g++;
                lblBilgi.Text = (tedarikci == null ? "" : "\"" + tedarikci + "\": ") +
                                "bu mağazada hiç ilanı olmayan " + view.Count.ToString("N0") + " ürün" +
                                (g > 0 ? " (" + g.ToString("N0") + " tanesi stok/fiyat yüzünden gönderilemez, gri)" : "") +
                                ". Onay bekleyen ve reddedilen ürünler mağazada sayılır, listeye girmez.";
            }
            SayilariGuncelle();
        }

        private void SecimAyarla(bool sec)
        {
            // Does nothing when the grid has no bound view, for example after Temizle.
            if (!(dgv.DataSource is DataView view)) return;
            // Ends any pending checkbox edit so it cannot overwrite the values set below.
            dgv.EndEdit();
            // Select-all ticks only sendable rows, and clearing unticks every visible row. Rows
            // hidden by the filter keep their state.
            foreach (DataRowView r in view) r["Seç"] = sec && Convert.ToInt32(r["_gonderilebilir"]) == 1;
            dgv.Invalidate();
            SayilariGuncelle();
        }

        private List<DataRowView> SeciliSatirlar()
        {
            var liste = new List<DataRowView>();
            if (!(dgv.DataSource is DataView view)) return liste;
            // Null ticks are treated as unticked.
            foreach (DataRowView r in view) if (r["Seç"] != DBNull.Value && Convert.ToBoolean(r["Seç"])) liste.Add(r);
            return liste;
        }

        private void SayilariGuncelle()
        {
            int sec = SeciliSatirlar().Count;
            btnGonder.Text = "Seçilenleri Mağazaya Gönder (" + sec.ToString("N0") + ")";
            // Sending needs no send in progress, at least one ticked row and a sender delegate.
            btnGonder.Enabled = !_gonderiyor && sec > 0 && Gonderici != null;
            btnTumunuSec.Enabled = !_gonderiyor;
            btnSecimiKaldir.Enabled = !_gonderiyor;
            cmbTedarikci.Enabled = !_gonderiyor;
            btnDurdur.Enabled = _gonderiyor;
        }

        private void Dgv_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Guards against formatting events for rows outside the current view.
            if (!(dgv.DataSource is DataView view) || e.RowIndex < 0 || e.RowIndex >= view.Count) return;
            var r = view[e.RowIndex];
            string sonuc = r["Sonuç"]?.ToString() ?? "";
            Color renk;
            // The order matters: these warning texts also start with "Gönderildi", so they must be
            // checked before the green case. Example: "Gönderildi (uyarı var): ..." is orange.
            if (sonuc.StartsWith("Gönderildi (uyarı var)") || sonuc.StartsWith("Kısmen gönderildi") || sonuc.StartsWith("Gönderildi, sonuç bekleniyor"))
                renk = Color.DarkOrange;
            else if (sonuc.StartsWith("Gönderildi"))
                renk = Color.DarkGreen;
            else if (sonuc.Length > 0 && !sonuc.StartsWith("Sırada") && !sonuc.StartsWith("Gönderiliyor"))
                renk = Color.Firebrick;
            else if (Convert.ToInt32(r["_gonderilebilir"]) == 0)
                renk = Color.Gray;
            else
                renk = Color.Black;
            e.CellStyle.ForeColor = renk;
        }

        // ================================================================ GÖNDERİM

        private async Task GonderAsync()
        {
            // Blocks a second send while one is already awaiting.
            if (_gonderiyor || Gonderici == null) return;
            var tedarikci = SeciliTedarikci();
            var secili = SeciliSatirlar();
            if (string.IsNullOrEmpty(tedarikci) || secili.Count == 0) return;

            var engel = GonderimEngeli == null ? null : GonderimEngeli();
            if (!string.IsNullOrEmpty(engel))
            {
                MessageBox.Show(this.FindForm(), engel, "Gönderim yapılmadı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var magaza = MagazaAdiGetir == null ? "" : MagazaAdiGetir();
            // Counts the ticked rows that are not sendable, so the confirmation can warn about
            // them.
            var stokListesiOrnek = secili.Count(r => Convert.ToInt32(r["_gonderilebilir"]) == 0);

            var onay = secili.Count.ToString("N0") + " ürün \"" + tedarikci + "\" tedarikçisinden \"" + magaza + "\" mağazasına (" + PlatformAdi + ") gönderilecek." +
                       Environment.NewLine + Environment.NewLine +
                       "Gönderim, Ürün Listesi'ndeki \"Pazaryerine Gönder\" ile aynı kurallarla yapılır (eşleştirme, kâr oranı, kara liste, kritik stok)." + Environment.NewLine + Environment.NewLine +
                       (stokListesiOrnek > 0 ? "Seçtiklerinizin " + stokListesiOrnek.ToString("N0") + " tanesi stok/fiyat yüzünden büyük ihtimalle gönderilemeyecek; sebebi \"Sonuç\" sütununa yazılır." + Environment.NewLine + Environment.NewLine : "") +
                       "Gönderimden sonra pazaryerinin her ürün için verdiği cevap sorgulanıp \"Sonuç\" sütununa yazılır. Bu işlem birkaç dakika sürebilir." + Environment.NewLine + Environment.NewLine +
                       "Devam edilsin mi?";
            if (MessageBox.Show(this.FindForm(), onay, "Seçilenleri Mağazaya Gönder", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // Sonuçları satırlara yazmak için ürün kodundan satıra sözlük.
            var kodla = new Dictionary<string, DataRow>(StringComparer.Ordinal);
            var kodlar = new List<string>();
            foreach (var r in secili)
            {
                var kod = r["Ürün Kodu"]?.ToString();
                // Blank and repeated codes are skipped, so each code is sent and mapped once.
                // Matching is ordinal, so codes that differ in case are kept as separate codes.
                if (string.IsNullOrWhiteSpace(kod) || kodla.ContainsKey(kod)) continue;
                kodlar.Add(kod);
                kodla[kod] = r.Row;
                r.Row["Sonuç"] = "Sırada...";
            }

            // The busy state is set before the await, and the finally block always resets it, even
            // on error or cancel.
            _gonderiyor = true;
            _iptal = new CancellationTokenSource();
            MesgulDegisti?.Invoke(true);
            SayilariGuncelle();
            // A Progress created on the UI thread reports messages back on it, so the label can be
            // updated directly unless the control was disposed.
            var ilerleme = new Progress<string>(m => { if (!IsDisposed) lblBilgi.Text = m; });
            // Every queued row moves to "Gönderiliyor...", which is the prefix the cancel and
            // error handlers look for.
            foreach (var v in kodla.Values) v["Sonuç"] = "Gönderiliyor...";
            dgv.Invalidate();

            try
            {
                var sonuclar = await Gonderici(tedarikci, kodlar, ilerleme, _iptal.Token);
                // When the control was disposed during the await, the rows are not updated;
                // finally still clears the busy flag.
                if (IsDisposed) return;
                foreach (var k in sonuclar)
                {
                    // Results for codes that were not in this send are ignored.
                    if (!kodla.TryGetValue(k.Key, out DataRow row)) continue;
                    var sonuc = k.Value;
                    // Writes "Durum: Mesaj", or just the status when there is no message.
                    row["Sonuç"] = string.IsNullOrWhiteSpace(sonuc.Mesaj) ? sonuc.Durum : sonuc.Durum + ": " + sonuc.Mesaj;
                    // Rows that were sent or are still pending are unticked, so a repeated send
                    // leaves them out.
                    if (sonuc.Basarili || sonuc.Bekliyor)
                        row["Seç"] = false;
                }
                var ozet = Ana_form.TopluOzet(sonuclar.Values);
                lblBilgi.Text = "Gönderim bitti: " + ozet + ".";
                Gunluk?.AppendText("[SONUÇ] " + ozet + Environment.NewLine);
                // True when any result is neither successful nor pending; a warning icon is then
                // shown instead of an information icon.
                var bitti = sonuclar.Values.Any(x => !x.Basarili && !x.Bekliyor);
                MessageBox.Show(this.FindForm(), "Gönderim bitti: " + ozet + "." + Environment.NewLine + Environment.NewLine +
                               "Her ürünün sonucu ve sebebi \"Sonuç\" sütununda yazıyor. Gönderilen ürünler envanter yeniden çekildiğinde bu listeden çıkar.",
                               "Gönderim tamamlandı", MessageBoxButtons.OK, bitti ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (OperationCanceledException)
            {
                if (!IsDisposed)
                {
                    // Results are written only on success, so every row in the batch still shows
                    // "Gönderiliyor" here and gets the stop message.
                    foreach (var v in kodla.Values)
                        if ((v["Sonuç"]?.ToString() ?? "").StartsWith("Gönderiliyor")) v["Sonuç"] = "Durduruldu: pazaryerine iletilmiş partiler geri alınmaz; envanteri yeniden çekip kontrol edin.";
                    lblBilgi.Text = "Durduruldu.";
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    // Each row still marked as in progress takes the error message.
                    foreach (var v in kodla.Values)
                        if ((v["Sonuç"]?.ToString() ?? "").StartsWith("Gönderiliyor")) v["Sonuç"] = "Hata: " + ex.Message;
                    lblBilgi.Text = "Hata: " + ex.Message;
                    Gunluk?.AppendText("[HATA] " + ex.Message + Environment.NewLine);
                }
            }
            finally
            {
                // Cleared before the disposal check, so the flag is reset even when the control is
                // gone.
                _gonderiyor = false;
                if (!IsDisposed)
                {
                    MesgulDegisti?.Invoke(false);
                    SayilariGuncelle();
                    dgv.Invalidate();
                }
            }
        }

        /// <summary>
        /// Lets the host cancel a running send the same way the Stop button does.
        /// </summary>
        public void Durdur()
        {
            try { _iptal?.Cancel(); } catch { }
        }

        /// <summary>
        /// Combo box entry; its ToString gives the text shown in the list, the supplier name
        /// followed by its missing-product count.
        /// </summary>
        private sealed class TedarikciSecenegi
        {
            public string Ad;
            public int Sayi;
            public override string ToString() { return Ad + "  (" + Sayi.ToString("N0") + " ürün)"; }
        }
    }
}
