/*
 * Lists, adds, edits and deletes products of manually managed suppliers, and moves them in and out
 * of Excel files. All data access goes through the statically imported service methods, which run
 * on the thread pool with `Task.Run`; results are applied to the controls back on the UI thread.
 * The supplier combo drives everything: changing it re-enables the buttons and reloads the grid,
 * and the search box reloads the grid through a debounce timer. Long operations set a shared busy
 * flag through `Mesgul`, which locks the toolbar buttons until the work ends.
 */
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using static Opencart_Pazaryeri_Entegrasyonu.Services.ManuelUrunServisi;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    // NormeRex'nin kendi ürünleri: tedarikçileri buradan oluşturulur ve tek tek ya da Excel ile
    // (şablon ve örnek dosya 'Örnek Excel İndir' üzerinden) ürünler eklenir.
    public class Manuel_urunler : Form
    {
        /// <summary>
        /// Shared busy flag, set only through `Mesgul`. While it is true, every toolbar click is
        /// ignored in `Dugme` and the supplier-bound buttons are disabled.
        /// </summary>
        private bool mesgul;

        /// <summary>
        /// DropDownList style means the user can only pick a supplier name loaded by
        /// `TedarikcileriYukleAsync`; free text can never become the selection.
        /// </summary>
        private readonly ComboBox cmbTedarikci = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
        private readonly TextBox txtAra = new TextBox { Width = 220 };
        private readonly DataGridView grid = new DataGridView();
        private readonly Label lblDurum = new Label();
        private readonly Label lblBilgi = new Label();
        /// <summary>
        /// Holds only the buttons created with `tedarikciGerekli` set, so `DugmeleriAyarla` can
        /// enable or disable them as a group.
        /// </summary>
        private readonly List<Button> tedarikciDugmeleri = new List<Button>();
        /// <summary>
        /// Debounces the search box: each keystroke restarts the 400 ms countdown, so typing "abc"
        /// quickly triggers one list query, not three.
        /// </summary>
        private readonly Timer aramaZamanlayici = new Timer { Interval = 400 };

        public Manuel_urunler()
        {
            Text = "Manuel Ürünler";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1300, 760);
            MinimumSize = new Size(820, 480);
            Font = new Font("Segoe UI", 9.5f);

            // Araç çubuğu: satıra sığmıyorsa otomatik olarak ikinci satıra kayar; Ara etiketi ile
            // kutucuğu birbirinden ayrılmasın diye kendi panelinde durur.
            var ust = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(8, 8, 8, 2)
            };
            ust.Controls.Add(Etiket("Tedarikçi:"));
            ust.Controls.Add(cmbTedarikci);
            ust.Controls.Add(Dugme("Yeni Tedarikçi", YeniTedarikciAsync));
            ust.Controls.Add(Ayrac());
            // Passing true registers the button as supplier-bound; "Yeni Tedarikçi" and "Örnek
            // Excel İndir" are not, because they do not need a selected supplier.
            ust.Controls.Add(Dugme("Yeni Ürün", YeniUrunAsync, true));
            ust.Controls.Add(Dugme("Düzenle", DuzenleAsync, true));
            ust.Controls.Add(Dugme("Sil", SilAsync, true));
            ust.Controls.Add(Ayrac());
            ust.Controls.Add(Dugme("Excel'den Yükle", ExceldenYukleAsync, true));
            ust.Controls.Add(Dugme("Excel'e Aktar", ExceleAktarAsync, true));
            ust.Controls.Add(Dugme("Örnek Excel İndir", OrnekExcelAsync));
            ust.Controls.Add(Ayrac());
            var aramaPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0)
            };
            txtAra.Margin = new Padding(3, 6, 3, 3);
            aramaPanel.Controls.Add(Etiket("Ara:"));
            aramaPanel.Controls.Add(txtAra);
            ust.Controls.Add(aramaPanel);
            ust.Controls.Add(KilavuzDugmesi.Olustur("manuel-urun"));

            lblBilgi.Dock = DockStyle.Top;
            lblBilgi.AutoSize = true;
            lblBilgi.Padding = new Padding(10, 2, 10, 6);
            lblBilgi.ForeColor = Color.DimGray;
            lblBilgi.Text = "Burada oluşturduğunuz tedarikçiler XML tedarikçileri gibi çalışır: mağazada tedarikçi seçimi, kâr oranları, kategori/marka eşleştirme, ürün gönderimi ve otomatik stok/fiyat güncellemesi bu ürünler için de geçerlidir. XML aktarımı bu tedarikçilere dokunmaz; ürünleri yalnız buradan ya da Excel ile yönetirsiniz. Excel ile yüklemek için şablonu 'Örnek Excel İndir' düğmesinden alın; sütunların açıklaması dosyanın 'Açıklama' sayfasındadır.";

            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = true;
            grid.RowHeadersVisible = false;
            grid.BackgroundColor = SystemColors.Window;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            // `RowIndex` is -1 when the column header is double-clicked; the check keeps header
            // clicks from opening the editor.
            grid.CellDoubleClick += async (s, e) => { if (e.RowIndex >= 0) await DuzenleAsync(); };

            lblDurum.Dock = DockStyle.Bottom;
            lblDurum.AutoSize = false;
            lblDurum.Height = 26;
            lblDurum.Padding = new Padding(10, 4, 10, 4);

            // Docking is laid out starting from the control added last. So `lblDurum` takes the
            // bottom edge, `ust` takes the top edge, and `lblBilgi` sits below `ust`. The grid was
            // added first, so it fills whatever space remains.
            Controls.Add(grid);
            Controls.Add(lblBilgi);
            Controls.Add(ust);
            Controls.Add(lblDurum);

            // A maximum height of 0 leaves the height unbounded, so the info label wraps to the
            // window width and grows downward. The 200-pixel floor keeps it readable when the
            // window is very narrow.
            Resize += (s, e) => lblBilgi.MaximumSize = new Size(Math.Max(200, ClientSize.Width - 10), 0);
            // Buttons are adjusted before the await, so they reflect the new selection even while
            // the product query is still running.
            cmbTedarikci.SelectedIndexChanged += async (s, e) => { DugmeleriAyarla(); await ListeleAsync(); };
            aramaZamanlayici.Tick += async (s, e) => { aramaZamanlayici.Stop(); await ListeleAsync(); };
            txtAra.TextChanged += (s, e) => { aramaZamanlayici.Stop(); aramaZamanlayici.Start(); };
            // Suppliers are loaded only after the window is first shown, so the load's error box
            // has a visible owner. Passing null selects the first supplier.
            Shown += async (s, e) =>
            {
                lblBilgi.MaximumSize = new Size(Math.Max(200, ClientSize.Width - 10), 0);
                await TedarikcileriYukleAsync(null);
            };
            // The timer is not part of the form's `Controls`, so it is disposed explicitly when
            // the form closes.
            FormClosed += (s, e) => aramaZamanlayici.Dispose();
        }

        /// <summary>
        /// Null when nothing is selected, for example while the supplier list is empty.
        /// </summary>
        private string SeciliTedarikci => cmbTedarikci.SelectedItem as string;

        private static Label Etiket(string metin)
        {
            return new Label { Text = metin, AutoSize = true, Margin = new Padding(6, 9, 3, 3) };
        }

        // Araç çubuğunda birbirine karışmasın diye gruplar arasına dikey çizgi.
        private static Control Ayrac()
        {
            return new Label
            {
                AutoSize = false,
                Width = 1,
                Height = 26,
                BackColor = Color.Silver,
                Margin = new Padding(8, 4, 8, 4)
            };
        }

        /// <summary>
        /// Wraps an async action in a click handler that does nothing while the form is busy. This
        /// also covers buttons that `DugmeleriAyarla` never disables.
        /// </summary>
        private Button Dugme(string metin, Func<Task> islem, bool tedarikciGerekli = false)
        {
            var b = new Button { Text = metin, AutoSize = true, Height = 30, Margin = new Padding(3, 3, 3, 3) };
            b.Click += async (s, e) =>
            {
                if (mesgul) return;
                await islem();
            };
            if (tedarikciGerekli) tedarikciDugmeleri.Add(b);
            return b;
        }

        private void DugmeleriAyarla()
        {
            // A button is enabled only when a supplier is selected and no operation is running.
            var tedarikciVar = !string.IsNullOrEmpty(SeciliTedarikci);
            foreach (var b in tedarikciDugmeleri)
                b.Enabled = tedarikciVar && !mesgul;
        }

        // Uzun sürebilen işlemler sırasında arayüz donmasın diye düğmeler geçici kilitlenir.
        private void Mesgul(bool durum, string mesaj)
        {
            mesgul = durum;
            UseWaitCursor = durum;
            // A null message keeps the current status text. The error paths rely on this and show
            // their error in a message box instead.
            if (mesaj != null) lblDurum.Text = mesaj;
            DugmeleriAyarla();
        }

        // ---------------------------------------------------------------- veri

        private async Task TedarikcileriYukleAsync(string secilecek)
        {
            List<string> liste;
            try
            {
                // If reading fails, the combo and grid are left as they were and the method stops
                // after the error box.
                liste = await Task.Run(() => ManuelTedarikciler());
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Tedarikçiler okunamadı: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            cmbTedarikci.Items.Clear();
            foreach (var t in liste) cmbTedarikci.Items.Add(t);

            // With no suppliers there is nothing to select, so the grid is cleared and the
            // supplier-bound buttons end up disabled.
            if (liste.Count == 0)
            {
                grid.DataSource = null;
                lblDurum.Text = "Henüz manuel tedarikçi yok. Başlamak için 'Yeni Tedarikçi' ile bir tedarikçi oluşturun.";
                DugmeleriAyarla();
                return;
            }

            // `IndexOf` returns -1 for a name that is not in the list, and `Math.Max` turns that
            // into 0. With ["A","B"], "B" selects index 1 and "C" falls back to index 0. The
            // selection change then triggers the product load.
            int index = secilecek != null ? Math.Max(0, liste.IndexOf(secilecek)) : 0;
            cmbTedarikci.SelectedIndex = index;
        }

        private async Task ListeleAsync()
        {
            // The supplier and search text are captured before the await, so the background query
            // uses the values present when it started.
            string ted = SeciliTedarikci;
            if (string.IsNullOrEmpty(ted)) return;
            string ara = txtAra.Text;
            try
            {
                DataTable tablo = await Task.Run(() => UrunleriListele(ted, ara));
                // If the user switched suppliers while the query ran, this stale result is
                // dropped. A newer load will fill the grid.
                if (ted != SeciliTedarikci) return;
                grid.DataSource = tablo;
                // "N0" adds the current culture's group separators, so 1234 shows as "1,234" or
                // "1.234" depending on culture.
                lblDurum.Text = ted + ": " + tablo.Rows.Count.ToString("N0") + " ürün"
                    + (string.IsNullOrWhiteSpace(ara) ? "" : " (aramaya uyan)");
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Ürünler okunamadı: " + ex.Message;
            }
        }

        private List<string> SeciliKodlar()
        {
            // Codes come from the "Ürün Kodu" column of every selected row. Blank codes are
            // skipped and duplicates are removed, so the count shown by `SilAsync` is the number
            // of distinct codes.
            return grid.SelectedRows.Cast<DataGridViewRow>()
                .Select(r => Convert.ToString(r.Cells["Ürün Kodu"].Value))
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct()
                .ToList();
        }

        // ---------------------------------------------------------------- işlemler

        private async Task YeniTedarikciAsync()
        {
            // A null result means the user cancelled or left the name blank; nothing is created.
            string ad = MetinSor("Yeni Tedarikçi", "Tedarikçi adı (ör. 'Mağaza Ürünlerim'). Bu ad, kâr oranları, eşleştirme ve gönderim ekranlarında tedarikçi olarak görünecek:");
            if (ad == null) return;

            // The service reports failure by returning a message text, and success by returning
            // null.
            string hata = await Task.Run(() => TedarikciOlustur(ad));
            if (hata != null)
            {
                MessageBox.Show(this, hata, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Collapses runs of whitespace and trims the name, so "  Ana   Depo " becomes "Ana
            // Depo". This form is used to pick the new supplier in the reloaded list; if no entry
            // matches, the first supplier is selected instead.
            string temiz = Regex.Replace(ad.Trim(), @"\s+", " ");
            await TedarikcileriYukleAsync(temiz);
            MessageBox.Show(this,
                "'" + temiz + "' tedarikçisi oluşturuldu.\n\n"
                + "Ürünleri pazaryerlerine göndermeden önce, XML tedarikçilerinde olduğu gibi:\n"
                + "• ilgili mağazada bu tedarikçiyi seçin,\n• kâr oranlarını girin,\n• kategori ve marka eşleştirmelerini yapın.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private async Task YeniUrunAsync()
        {
            // A null product opens the card in create mode for the selected supplier.
            using (var kart = new Manuel_urun_karti(SeciliTedarikci, null))
            {
                if (kart.ShowDialog(this) == DialogResult.OK)
                    await ListeleAsync();
            }
        }

        private async Task DuzenleAsync()
        {
            string ted = SeciliTedarikci;
            var kodlar = SeciliKodlar();
            if (string.IsNullOrEmpty(ted) || kodlar.Count == 0)
            {
                lblDurum.Text = "Düzenlemek için bir ürün seçin.";
                return;
            }

            ManuelUrun urun;
            try
            {
                // Only the first selected code is edited, even when several rows are selected.
                urun = await Task.Run(() => Getir(ted, kodlar[0]));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Ürün okunamadı: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // A null result is treated as the product no longer existing, so the list is refreshed
            // instead of opening an empty card.
            if (urun == null)
            {
                await ListeleAsync();
                return;
            }

            using (var kart = new Manuel_urun_karti(ted, urun))
            {
                if (kart.ShowDialog(this) == DialogResult.OK)
                    await ListeleAsync();
            }
        }

        private async Task SilAsync()
        {
            string ted = SeciliTedarikci;
            var kodlar = SeciliKodlar();
            // The supplier is not checked here because the Sil button is disabled when no supplier
            // is selected.
            if (kodlar.Count == 0)
            {
                lblDurum.Text = "Silmek için bir ya da daha fazla ürün seçin.";
                return;
            }

            // The second button, "No", is the default, so pressing Enter does not delete.
            if (MessageBox.Show(this,
                kodlar.Count + " ürün varyantlarıyla birlikte NormeRex'den silinecek.\n\n"
                + "Ürün pazaryerlerinde satıştaysa önce stoğunu 0 yapıp kaydedin ve otomatik stok güncellemesinin "
                + "bunu göndermesini bekleyin; silinen ürünün stoğu artık güncellenmez.\n\nDevam edilsin mi?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            Mesgul(true, "Siliniyor...");
            try
            {
                // The busy flag is set before this runs, so no other toolbar action can start
                // during the delete.
                int sayi = await Task.Run(() => Sil(ted, kodlar));
                Mesgul(false, sayi + " ürün silindi.");
            }
            catch (Exception ex)
            {
                Mesgul(false, null);
                MessageBox.Show(this, "Silinemedi: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The grid is reloaded after both success and failure, because a partial delete may
            // already have removed some rows.
            await ListeleAsync();
        }

        private async Task ExceldenYukleAsync()
        {
            string ted = SeciliTedarikci;
            string yol;
            using (var dialog = new OpenFileDialog { Filter = "Excel dosyası (*.xlsx)|*.xlsx", Title = "Yüklenecek Excel dosyası (şablonunuz yoksa İptal'e basıp 'Örnek Excel İndir'i kullanın)" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                yol = dialog.FileName;
            }

            if (MessageBox.Show(this,
                "'" + Path.GetFileName(yol) + "' içindeki ürünler '" + ted + "' tedarikçisine eklenecek; aynı Ürün Kodu varsa güncellenecek. "
                + "Excel'de olmayan ürünlere dokunulmaz.\n\nDevam edilsin mi?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            Mesgul(true, "Excel okunuyor ve ürünler kaydediliyor...");
            YuklemeSonucu sonuc;
            try
            {
                // `IOException` is caught separately so that a file locked by another program gets
                // a specific hint. Any other failure falls through to the general handler.
                sonuc = await Task.Run(() => ExceldenYukle(ted, yol));
            }
            catch (IOException ex)
            {
                Mesgul(false, null);
                MessageBox.Show(this, "Dosya açılamadı. Excel'de açıksa kapatıp tekrar deneyin.\n\n" + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (Exception ex)
            {
                Mesgul(false, null);
                MessageBox.Show(this, "Excel yüklenemedi: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The status line shows only the counts. The detailed result, including variant counts
            // and error lines, follows in `SonucGoster` once the grid is refreshed.
            Mesgul(false, sonuc.Eklenen + " ürün eklendi, " + sonuc.Guncellenen + " ürün güncellendi"
                + (sonuc.Hatalar.Count > 0 ? ", " + sonuc.Hatalar.Count + " hata." : "."));
            await ListeleAsync();
            SonucGoster(sonuc);
        }

        /// <summary>
        /// With no errors a simple message box is enough. Otherwise the error lines go into a
        /// resizable, scrollable window, since the list can be long.
        /// </summary>
        private void SonucGoster(YuklemeSonucu sonuc)
        {
            var ozet = "Eklenen ürün: " + sonuc.Eklenen + Environment.NewLine
                + "Güncellenen ürün: " + sonuc.Guncellenen + Environment.NewLine
                + "Eklenen varyant: " + sonuc.VaryantEklenen + Environment.NewLine
                + "Güncellenen varyant: " + sonuc.VaryantGuncellenen + Environment.NewLine;

            if (sonuc.Hatalar.Count == 0)
            {
                MessageBox.Show(this, ozet, "Excel Yükleme Sonucu", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var form = new Form
            {
                Text = "Excel Yükleme Sonucu",
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(820, 520),
                MinimumSize = new Size(480, 300),
                Font = Font
            })
            {
                // Word wrap is off so each error stays on one line and the lines can be scrolled
                // horizontally.
                var icerik = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Both,
                    WordWrap = false,
                    Text = ozet + Environment.NewLine
                        + "Hatalı satırlar (bu ürünler kaydedilmedi; düzeltip dosyayı tekrar yükleyebilirsiniz):" + Environment.NewLine
                        + string.Join(Environment.NewLine, sonuc.Hatalar)
                };
                var tamam = new Button { Text = "Tamam", Dock = DockStyle.Bottom, Height = 34, DialogResult = DialogResult.OK };
                form.Controls.Add(icerik);
                form.Controls.Add(tamam);
                form.AcceptButton = tamam;
                form.ShowDialog(this);
            }
        }

        private async Task ExceleAktarAsync()
        {
            string ted = SeciliTedarikci;
            string yol;
            using (var dialog = new SaveFileDialog
            {
                Filter = "Excel dosyası (*.xlsx)|*.xlsx",
                FileName = DosyaAdi(ted + " - ürünler - " + DateTime.Now.ToString("yyyy-MM-dd")) + ".xlsx"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                yol = dialog.FileName;
            }

            Mesgul(true, "Excel hazırlanıyor...");
            try
            {
                int sayi = await Task.Run(() => ExceleAktar(ted, yol));
                Mesgul(false, sayi + " ürün Excel'e aktarıldı.");
                // The file is opened only after the status line shows success, so a failure to
                // open it does not hide the result.
                DosyayiAc(yol);
            }
            catch (Exception ex)
            {
                Mesgul(false, null);
                MessageBox.Show(this, "Excel oluşturulamadı: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task OrnekExcelAsync()
        {
            string yol;
            using (var dialog = new SaveFileDialog { Filter = "Excel dosyası (*.xlsx)|*.xlsx", FileName = "NormeRex Toplu Ürün.xlsx" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                yol = dialog.FileName;
            }

            Mesgul(true, "Örnek Excel hazırlanıyor...");
            try
            {
                await Task.Run(() => OrnekExcelOlustur(yol));
                Mesgul(false, "Örnek Excel kaydedildi: " + yol);
                DosyayiAc(yol);
            }
            catch (Exception ex)
            {
                Mesgul(false, null);
                MessageBox.Show(this, "Örnek Excel oluşturulamadı: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void DosyayiAc(string yol)
        {
            try
            {
                // Shell execute is turned on explicitly so the path is opened with the program
                // associated with .xlsx files rather than run as an executable.
                Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
            }
            catch
            {
                // Dosya açılamasa bile sonuç mesajı zaten gösterildi; sessizce geç.
            }
        }

        private static string DosyaAdi(string ad)
        {
            // Each invalid character is replaced with '_', which keeps the name length unchanged.
            foreach (var ch in Path.GetInvalidFileNameChars())
                ad = ad.Replace(ch, '_');
            return ad;
        }

        // ---------------------------------------------------------------- giriş penceresi

        // Basit tek satırlık metin alma penceresi. Vazgeçilirse ya da boş bırakılırsa null döner.
        private string MetinSor(string baslik, string aciklama)
        {
            using (var form = new Form
            {
                Text = baslik,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Font = Font
            })
            {
                // A single-column table stacks the label, text box and button row vertically. The
                // form sizes itself to this content.
                var yer = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Padding = new Padding(12), Dock = DockStyle.Fill };
                var etiket = new Label { Text = aciklama, AutoSize = true, MaximumSize = new Size(440, 0), Margin = new Padding(3, 3, 3, 8) };
                var tb = new TextBox { Width = 440 };
                var alt = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
                var tamam = new Button { Text = "Oluştur", DialogResult = DialogResult.OK, AutoSize = true };
                var iptal = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, AutoSize = true };
                // In right-to-left flow the first control added sits at the far right, so "Vazgeç"
                // ends up to the right of "Oluştur".
                alt.Controls.Add(iptal);
                alt.Controls.Add(tamam);
                yer.Controls.Add(etiket);
                yer.Controls.Add(tb);
                yer.Controls.Add(alt);
                form.Controls.Add(yer);
                // Enter confirms and Esc cancels through the `AcceptButton` and `CancelButton`
                // settings.
                form.AcceptButton = tamam;
                form.CancelButton = iptal;
                // Whitespace-only input counts as empty: "   " confirmed with OK still returns
                // null. Otherwise the trimmed text is returned.
                return form.ShowDialog(this) == DialogResult.OK && tb.Text.Trim().Length > 0 ? tb.Text.Trim() : null;
            }
        }
    }
}
