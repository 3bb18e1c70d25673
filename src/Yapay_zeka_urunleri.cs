/*
 * Lists a source supplier's products against a target supplier so the user can open a generation
 * window for the selected product or record it as skipped. Showing the form loads the source
 * suppliers, and selecting the first one fires the source change. A source change loads the target
 * suppliers and the source's categories, presets the target name, then runs a listing. Each filter
 * change runs another listing, and each listing sends the current selections to a background
 * query. The yukleniyor flag is set while combos are refilled in code, which keeps the handlers
 * from starting listings partway through a fill. UretimKaydedildi is the public entry that
 * refreshes the list after a save.
 */
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Yapay zekâ ürünleri: kaynak tedarikçinin ürünleri listelenir, seçilen üründen hedef
    /// ("… - Yapay Zeka") tedarikçi için <see cref="Yapay_zeka_urun_uret"/> ile yeni ürün üretilir
    /// ya da ürün bilerek atlanır. Liste üretildi/atlandı durumunu gösterir.
    /// </summary>
    public class Yapay_zeka_urunleri : Form
    {
        /// <summary>
        /// A DropDownList, so Kaynak can only be a listed supplier; cmbHedef is a plain DropDown,
        /// so the user can also type a new target name.
        /// </summary>
        private readonly ComboBox cmbKaynak = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        private readonly ComboBox cmbHedef = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 240 };
        private readonly ComboBox cmbKategori = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
        private readonly ComboBox cmbDurum = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        private readonly CheckBox chkStoksuz = new CheckBox { Text = "Stoksuzlar da", AutoSize = true, Margin = new Padding(6, 8, 3, 3) };
        private readonly TextBox txtAra = new TextBox { Width = 180, Margin = new Padding(3, 6, 3, 3) };
        private readonly DataGridView grid = new DataGridView();
        private readonly Label lblDurum = new Label { Dock = DockStyle.Bottom, Height = 26, Padding = new Padding(10, 4, 10, 4) };
        /// <summary>
        /// True while combo contents are rewritten in code; the change handlers and ListeleAsync
        /// check it, so Items.Clear and SelectedIndex assignments during a fill start no query.
        /// </summary>
        private bool yukleniyor;

        public Yapay_zeka_urunleri()
        {
            Text = "Yapay Zeka Ürünleri";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1300, 760);
            Font = new Font("Segoe UI", 9.5f);

            // ListeleAsync casts the selected index straight to DurumFiltresi, so these items must
            // stay in the enum's order.
            cmbDurum.Items.AddRange(new object[] { "Tümü", "Üretilmeyenler", "Üretilenler", "Atlananlar" });
            // This is set before the SelectedIndexChanged handlers are attached below, so the
            // default filter starts no listing.
            cmbDurum.SelectedIndex = 1;

            var ust = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(8, 8, 8, 2) };
            ust.Controls.Add(Etiket("Kaynak tedarikçi:"));
            ust.Controls.Add(cmbKaynak);
            ust.Controls.Add(Etiket("Hedef:"));
            ust.Controls.Add(cmbHedef);
            ust.Controls.Add(Etiket("Kategori:"));
            ust.Controls.Add(cmbKategori);
            ust.Controls.Add(Etiket("Durum:"));
            ust.Controls.Add(cmbDurum);
            ust.Controls.Add(chkStoksuz);
            ust.Controls.Add(Etiket("Ara:"));
            ust.Controls.Add(txtAra);
            ust.Controls.Add(Dugme("Ürün Üret", UretAsync));
            ust.Controls.Add(Dugme("Atla", AtlaAsync));

            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            grid.BackgroundColor = SystemColors.Window;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            // The header row has index -1, so only a double-click on a data row opens generation,
            // exactly as the «Ürün Üret» button does.
            grid.CellDoubleClick += async (s, e) => { if (e.RowIndex >= 0) await UretAsync(); };

            Controls.Add(grid);
            // The grid is added before the two docked bars, so its Fill docking gets only the
            // space the top panel and the bottom label leave.
            Controls.Add(ust);
            Controls.Add(lblDurum);

            cmbKaynak.SelectedIndexChanged += async (s, e) => { if (!yukleniyor) await KaynakSecildiAsync(); };
            cmbHedef.SelectedIndexChanged += async (s, e) => { if (!yukleniyor) await ListeleAsync(); };
            // On Leave, the typed target is normalised by HedefYazildiAsync and then listed.
            cmbHedef.Leave += async (s, e) => { if (!yukleniyor) await HedefYazildiAsync(); };
            cmbKategori.SelectedIndexChanged += async (s, e) => { if (!yukleniyor) await ListeleAsync(); };
            cmbDurum.SelectedIndexChanged += async (s, e) => { if (!yukleniyor) await ListeleAsync(); };
            // This handler has no yukleniyor check of its own; ListeleAsync returns early while
            // the flag is set.
            chkStoksuz.CheckedChanged += async (s, e) => await ListeleAsync();
            txtAra.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await ListeleAsync(); } };
            Shown += async (s, e) => await TedarikcileriYukleAsync();
        }

        private static Label Etiket(string metin) => new Label { Text = metin, AutoSize = true, Margin = new Padding(6, 9, 3, 3) };

        private static Button Dugme(string metin, Func<Task> is_)
        {
            var d = new Button { Text = metin, AutoSize = true, Margin = new Padding(6, 4, 3, 3), UseVisualStyleBackColor = true };
            d.Click += async (s, e) => await is_();
            return d;
        }

        /// <summary>
        /// Null when nothing is selected; every caller treats null as "no source chosen" and
        /// returns.
        /// </summary>
        private string Kaynak => cmbKaynak.SelectedItem as string;

        /// <summary>Yazılan ya da seçilen hedef; listede "ad (n ürün)" biçiminde durur.</summary>
        private string Hedef
        {
            // Strips the " (n ürün)" suffix that the list entries carry; for example, "X (A) (12
            // ürün)" yields "X (A)" because LastIndexOf finds the last " (". Typed text without
            // the suffix is returned trimmed, and p > 0 keeps a text that begins with " (" whole.
            get
            {
                string t = (cmbHedef.Text ?? "").Trim();
                int p = t.LastIndexOf(" (", StringComparison.Ordinal);
                return p > 0 && t.EndsWith(" ürün)", StringComparison.Ordinal) ? t.Substring(0, p) : t;
            }
        }

        private void DurumYaz(string metin, Color renk) { lblDurum.Text = metin; lblDurum.ForeColor = renk; }

        /// <summary>
        /// The flag covers the refill, and finally clears it before SelectedIndex is set, so that
        /// assignment does fire KaynakSecildiAsync for the first supplier.
        /// </summary>
        private async Task TedarikcileriYukleAsync()
        {
            yukleniyor = true;
            try
            {
                var kaynaklar = await DbYardim.ArkaPlanda(() => YapayZekaUrunServisi.KaynakTedarikciler());
                cmbKaynak.Items.Clear();
                cmbKaynak.Items.AddRange(kaynaklar.Cast<object>().ToArray());
            }
            catch (Exception ex) { DurumYaz("Tedarikçiler okunamadı: " + ex.Message, Color.Firebrick); }
            finally { yukleniyor = false; }
            if (cmbKaynak.Items.Count > 0) cmbKaynak.SelectedIndex = 0;
            else DurumYaz("Henüz tedarikçi yok; önce XML ya da manuel ürünlerle bir tedarikçi oluşturun.", Color.DimGray);
        }

        private async Task KaynakSecildiAsync()
        {
            string kaynak = Kaynak;
            if (kaynak == null) return;
            yukleniyor = true;
            try
            {
                // Both queries finish before any combo is touched, so a failure leaves the
                // previous lists in place.
                var hedefler = await DbYardim.ArkaPlanda(() => YapayZekaUrunServisi.HedefTedarikciler());
                var kategoriler = await DbYardim.ArkaPlanda(() => YapayZekaUrunServisi.Kategoriler(kaynak));
                cmbHedef.Items.Clear();
                foreach (var h in hedefler) cmbHedef.Items.Add(h.Key + " (" + h.Value + " ürün)");
                // The preset is the default target derived from the source, written without a
                // count suffix, so it is read back through Hedef unchanged.
                cmbHedef.Text = YapayZekaUrunServisi.TedarikciAdi(kaynak);
                cmbKategori.Items.Clear();
                cmbKategori.Items.Add("(Tüm kategoriler)");
                cmbKategori.Items.AddRange(kategoriler.Cast<object>().ToArray());
                cmbKategori.SelectedIndex = 0;
            }
            catch (Exception ex) { DurumYaz("Liste okunamadı: " + ex.Message, Color.Firebrick); }
            finally { yukleniyor = false; }
            // Runs after the flag is cleared, so a source change produces exactly one listing for
            // the new state.
            await ListeleAsync();
        }

        private async Task HedefYazildiAsync()
        {
            // Null means the name is unusable; otherwise the result may differ from the typed
            // text, and the text is replaced only when it does.
            string ad = YapayZekaUrunServisi.HedefAdiOlustur(Hedef);
            if (ad == null) return;
            if (ad != cmbHedef.Text) cmbHedef.Text = ad;
            await ListeleAsync();
        }

        private async Task ListeleAsync()
        {
            // Every filter is read into locals before the await, so the background query sees one
            // consistent set of values even if the user keeps editing.
            string kaynak = Kaynak, hedef = Hedef;
            if (kaynak == null || yukleniyor) return;
            // Index 0 is "(Tüm kategoriler)", which becomes null, meaning no category filter.
            string kategori = cmbKategori.SelectedIndex > 0 ? cmbKategori.SelectedItem as string : null;
            // Math.Max turns an index of -1 (no selection) into the enum's first value.
            var durum = (YapayZekaUrunServisi.DurumFiltresi)Math.Max(0, cmbDurum.SelectedIndex);
            bool stoksuz = chkStoksuz.Checked;
            string arama = txtAra.Text;
            try
            {
                int toplam = 0;
                // toplam is the full match count and can exceed the rows returned; for example,
                // 1200 matches with 500 rows show "1200 ürün (ilk 500 gösteriliyor)".
                DataTable tablo = await DbYardim.ArkaPlanda(() =>
                    YapayZekaUrunServisi.UrunleriListele(kaynak, hedef, kategori, arama, durum, stoksuz, null, out toplam));
                // The form may have closed while the query ran.
                if (IsDisposed) return;
                grid.DataSource = tablo;
                // Binding a new table rebuilds the columns, so the internal columns are hidden
                // again after every listing.
                foreach (var gizli in new[] { YapayZekaUrunServisi.UretilenSutunu, YapayZekaUrunServisi.KimlikSutunu })
                    if (grid.Columns.Contains(gizli)) grid.Columns[gizli].Visible = false;
                DurumYaz(toplam + " ürün" + (toplam > tablo.Rows.Count ? " (ilk " + tablo.Rows.Count + " gösteriliyor)" : "")
                    + ". Üretmek için ürüne çift tıklayın ya da «Ürün Üret»e basın.", SystemColors.ControlText);
            }
            catch (Exception ex) { DurumYaz("Ürünler listelenemedi: " + ex.Message, Color.Firebrick); }
        }

        /// <summary>
        /// Null when no row is current or when the cell holds a non-string such as DBNull.
        /// </summary>
        private string SeciliKod => grid.CurrentRow?.Cells["Ürün Kodu"].Value as string;

        /// <summary>Hedefi denetler ve gerekirse boş hedef tedarikçiyi oluşturur; geçersizse null.</summary>
        private async Task<string> HedefHazirlaAsync()
        {
            string hedef = YapayZekaUrunServisi.HedefAdiOlustur(Hedef);
            if (hedef == null)
            {
                DurumYaz("Hedef tedarikçinin adını yazın.", Color.Firebrick);
                return null;
            }
            // The target supplier is created before the generation window opens, so the window
            // always has an existing target.
            await DbYardim.ArkaPlanda(() => YapayZekaUrunServisi.HedefOlustur(hedef));
            return hedef;
        }

        private async Task UretAsync()
        {
            string kaynak = Kaynak, kod = SeciliKod;
            if (kaynak == null || string.IsNullOrWhiteSpace(kod)) { DurumYaz("Önce bir ürün seçin.", Color.Firebrick); return; }
            try
            {
                string hedef = await HedefHazirlaAsync();
                if (hedef == null) return;
                var urun = await DbYardim.ArkaPlanda(() => ManuelUrunServisi.Getir(kaynak, kod));
                if (urun == null) { DurumYaz("Ürün bulunamadı: " + kod, Color.Firebrick); return; }
                // The window is non-modal with this form as its owner, so the list stays usable
                // while it is open.
                new Yapay_zeka_urun_uret(kaynak, hedef, urun).Show(this);
            }
            catch (Exception ex) { DurumYaz("Üretim penceresi açılamadı: " + ex.Message, Color.Firebrick); }
        }

        private async Task AtlaAsync()
        {
            string kaynak = Kaynak, kod = SeciliKod;
            if (kaynak == null || string.IsNullOrWhiteSpace(kod)) { DurumYaz("Önce bir ürün seçin.", Color.Firebrick); return; }
            // Unlike UretAsync, this does not create the target supplier; it only records the skip
            // under the target name.
            string hedef = YapayZekaUrunServisi.HedefAdiOlustur(Hedef);
            if (hedef == null) { DurumYaz("Hedef tedarikçinin adını yazın.", Color.Firebrick); return; }
            try
            {
                await DbYardim.ArkaPlanda(() => YapayZekaUrunServisi.AtlamaYaz(hedef, kaynak, kod, "Atlandı"));
                // Relisting shows the product's new state under the current status filter.
                await ListeleAsync();
            }
            catch (Exception ex) { DurumYaz("Atlanamadı: " + ex.Message, Color.Firebrick); }
        }

        /// <summary>Üretim penceresi ilk kaydı yaptığında çağırır; liste yeni durumla tazelenir.</summary>
        public async void UretimKaydedildi(string kaynakTedarikci, string hedefTedarikci, string kaynakUrunKodu)
        {
            // The generation window can outlive this form.
            if (IsDisposed) return;
            // This reloads only when the saving source is still selected; KaynakSecildiAsync
            // refreshes the target counts, but it also resets the target text to the default and
            // the category to all.
            if (string.Equals(Kaynak, kaynakTedarikci, StringComparison.Ordinal))
                await KaynakSecildiAsync();
            // This is written after the reload, so it replaces the count message set by the
            // listing.
            DurumYaz("✓ " + kaynakUrunKodu + " için \"" + hedefTedarikci + "\" tedarikçisinde yeni ürün kaydedildi.", Color.FromArgb(0, 120, 60));
        }
    }
}
