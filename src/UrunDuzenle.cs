/*
 * Loads one product, picked by product code and source name, and lets the user edit it on tabs.
 * The product row comes from urun_tablosu in opencartdb.sqlite, its per-field lock flags from
 * kilitli_urunler in ozel_ayarlar.sqlite, and its variant rows from urun_varyantlari. The
 * constructor rebuilds the image tab into a grid and the general tab into a table layout before
 * Load fills the controls and opens the description in a CKEditor page inside WebView2. Kaydet
 * writes every field to the main table and then replaces the lock row, while the image grid and
 * the two AI buttons save their own fields at once, main table first and lock row second.
 * GelenUrunKodu and GelenKaynakAdi must be set before the form loads because every query filters
 * on that pair, and dbAciklama holds the last known description whenever the editor cannot be
 * read.
 */
namespace Opencart_Pazaryeri_Entegrasyonu
{
    using Microsoft.Web.WebView2.Core;
    using Microsoft.Web.WebView2.WinForms;
    using Newtonsoft.Json;
    using Opencart_Pazaryeri_Entegrasyonu.Services;
    using static Opencart_Pazaryeri_Entegrasyonu.Services.YapayZekaUrunUretici;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Data.Common;
    using System.Data.SQLite;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    public partial class UrunDuzenle : Form
    {
        /// <summary>
        /// Lock-database connection used by the immediate-save paths. BusyTimeout=15000 makes
        /// SQLite wait up to 15 seconds on a locked file instead of failing at once. Load and
        /// Kaydet use kilitConnString instead, which sets no BusyTimeout.
        /// </summary>
        private const string KilitDb = "Data Source=ozel_ayarlar.sqlite;Version=3;BusyTimeout=15000";

        // ── 10 resim yan yana, her biri kilit kutusuyla birlikte ─
        private UrunResimIzgarasi resimIzgarasi;
        /// <summary>
        /// Created in MetinAlanlariniKur. It is disabled while its AI dialog runs, so the dialog
        /// cannot be opened a second time from it.
        /// </summary>
        private Button btnAdYz;
        /// <summary>
        /// Button for the description tab, created in MetinAlanlariniKur and disabled the same way
        /// while its dialog is open.
        /// </summary>
        private Button btnAciklamaYz;

        /// <summary>
        /// Rebuilds tabPage3. It keeps the ten URL boxes and ten lock boxes, disposes every other
        /// control on the tab, and hands the kept controls to a UrunResimIzgarasi that fills the
        /// tab. It must run after InitializeComponent and before Load, because Load writes
        /// addresses into the same text boxes the grid now holds.
        /// </summary>
        private void ResimSekmesiniKur()
        {
            // The two arrays are index-aligned: element i of each belongs to image i+1, and the
            // grid receives them in this order.
            var kutular = new[] { txtResim1, txtResim2, txtResim3, txtResim4, txtResim5, txtResim6, txtResim7, txtResim8, txtResim9, txtResim10 };
            var kilitler = new[] { resim1_kilitle, resim2_kilitle, resim3_kilitle, resim4_kilitle, resim5_kilitle, resim6_kilitle, resim7_kilitle, resim8_kilitle, resim9_kilitle, resim10_kilitle };

            // Controls that survive the rebuild. Everything else found on the tab is disposed
            // below.
            var korunacaklar = new HashSet<Control>(kutular.Cast<Control>().Concat(kilitler));
            // Takes a snapshot of the controls before Clear, so the disposal loop still sees the
            // controls after the collection is emptied.
            var kapsar = tabPage3.Controls.Cast<Control>().ToList();

            // Suspending layout keeps the tab from redrawing while its controls are removed and
            // the grid is added.
            tabPage3.SuspendLayout();
            // Clear only detaches the controls, so the kept boxes can be reparented into the grid.
            // The rest are disposed explicitly in the loop.
            tabPage3.Controls.Clear();
            foreach (var c in kapsar)
            {
                // Disposes every control not in the kept set (the designer's labels). A disposed
                // control must not be referenced again.
                if (!korunacaklar.Contains(c)) c.Dispose();
            }

            // Called with hemenKaydedilir true and tekSatir false. DockStyle.Fill makes the grid
            // take the whole tab.
            resimIzgarasi = new UrunResimIzgarasi(kutular, kilitler, hemenKaydedilir: true, tekSatir: false) { Dock = DockStyle.Fill };
            // The grid calls this after an image is confirmed. The save writes all addresses and
            // lock flags, not only the confirmed image.
            resimIzgarasi.OnaylandiAsync = ResimleriKaydetAsync;
            // Builds the product data each time the grid asks for it, so later edits to the name
            // and category are included. It uses dbAciklama rather than the live editor text, and
            // turns a null code or description into an empty string.
            resimIzgarasi.UrunBilgisi = () => new Services.ManuelUrunServisi.ManuelUrun
            {
                UrunKodu = GelenUrunKodu ?? "",
                UrunAdi = txtUrunAdi.Text.Trim(),
                KategoriYolu = txtKategoriPath.Text.Trim(),
                Aciklama = dbAciklama ?? "",
            };
            // Adds the grid as the tab's only child.
            tabPage3.Controls.Add(resimIzgarasi);
            // ResumeLayout(true) lays the grid out at once with its new Fill docking.
            tabPage3.ResumeLayout(true);

            // Izgaranın okunabilmesi için pencereyi ekrana sığdığı kadar genişlet.
            int satir = Font.Height;
            // WorkingArea is the screen area minus the taskbar, on whichever screen holds this
            // form.
            var alan = Screen.FromControl(this).WorkingArea;
            // Width grows to at least 82 font lines and height to at least 58, never shrinking the
            // form and never exceeding the working area. Example: font height 15 gives 1230 by
            // 870; on a 1920 by 1040 work area with a 784 by 561 form, the result is 1230 by 870.
            // MetinAlanlariniKur, which runs next, maximizes the window anyway.
            Size = new Size(Math.Min(alan.Width, Math.Max(Width, satir * 82)), Math.Min(alan.Height, Math.Max(Height, satir * 58)));
        }

        // ── Onaylanan resim adresleri ana tabloya ve kilit bilgisiyle birlikte yazılır.
        private Task ResimleriKaydetAsync(int resimNo)
        {
            // Adresler and Kilitler are read on the UI thread before Task.Run, so the background
            // work never touches controls. kilitler is indexed by the same positions as resimler,
            // so it must hold at least as many entries.
            string[] resimler = resimIzgarasi.Adresler;
            bool[] kilitler = resimIzgarasi.Kilitler;
            // A single timestamp shared by both tables, written as sortable text.
            string tarih = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Copied into locals so the background lambda does not read form properties from
            // another thread.
            string urunKodu = GelenUrunKodu, kaynakAdi = GelenKaynakAdi;

            // Builds "resim_1 = @r1, resim_2 = @r2, …" for as many addresses as the grid returns;
            // with ten addresses this covers resim_1 to resim_10. Column names come only from the
            // loop index, and the values go through parameters.
            string resimSutunlari = string.Join(", ", Enumerable.Range(1, resimler.Length)
                .Select(i => "resim_" + i + " = @r" + i));
            // Same list with each image's lock column added, for example "resim_1 = @r1,
            // resim_1_kilit = @k1, resim_2 = @r2, …".
            string kilitSutunlari = string.Join(", ", Enumerable.Range(1, resimler.Length)
                .Select(i => "resim_" + i + " = @r" + i + ", resim_" + i + "_kilit = @k" + i));

            // Both writes run off the UI thread. Any exception surfaces through the returned task
            // to whoever awaits it in the grid.
            return Task.Run(() =>
            {
                // This update sets only the image columns and the timestamp. If no row matches the
                // code and source, nothing changes and no error is raised.
                using (var conn = new SQLiteConnection(
                    "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText =
                            "UPDATE urun_tablosu SET " + resimSutunlari +
                            ", guncellenme_tarihi = @tarih WHERE urun_kodu = @uk AND kaynak_adi = @ka";
                        for (int i = 0; i < resimler.Length; i++)
                            cmd.Parameters.AddWithValue("@r" + (i + 1), resimler[i]);
                        cmd.Parameters.AddWithValue("@tarih", tarih);
                        cmd.Parameters.AddWithValue("@uk", urunKodu);
                        cmd.Parameters.AddWithValue("@ka", kaynakAdi);
                        // Runs before the lock database is touched. The two files are separate, so
                        // a failure below leaves the new addresses already in the main table.
                        cmd.ExecuteNonQuery();
                    }
                }

                // The lock row lives in a different database file, with its own connection and
                // transaction.
                using (var conn = new SQLiteConnection(KilitDb))
                {
                    conn.Open();
                    using (var tx = conn.BeginTransaction())
                    using (var cmd = conn.CreateCommand())
                    {
                        // The transaction covers both the insert and the update, so a newly
                        // created lock row is committed together with its values.
                        cmd.Transaction = tx;
                        for (int i = 0; i < resimler.Length; i++)
                        {
                            // All parameters are added once and shared by the two statements that
                            // follow.
                            cmd.Parameters.AddWithValue("@r" + (i + 1), resimler[i]);
                            // Lock flags are stored as 1 or 0 from the grid's checkbox states.
                            cmd.Parameters.AddWithValue("@k" + (i + 1), kilitler[i] ? 1 : 0);
                        }
                        cmd.Parameters.AddWithValue("@tarih", tarih);
                        cmd.Parameters.AddWithValue("@uk", urunKodu);
                        cmd.Parameters.AddWithValue("@ka", kaynakAdi);

                        // Makes sure a lock row exists for this product. If one already exists,
                        // the insert is skipped and that row's other columns keep their values.
                        // The update after it therefore always finds a row to change.
                        cmd.CommandText = "INSERT OR IGNORE INTO kilitli_urunler (kaynak_adi, urun_kodu) VALUES (@ka, @uk)";
                        cmd.ExecuteNonQuery();
                        // Overwrites only the image columns, their lock flags and the timestamp in
                        // the lock row.
                        cmd.CommandText =
                            "UPDATE kilitli_urunler SET " + kilitSutunlari +
                            ", guncellenme_tarihi = @tarih WHERE kaynak_adi = @ka AND urun_kodu = @uk";
                        cmd.ExecuteNonQuery();
                        // Nothing in the lock file changes unless both statements succeed.
                        tx.Commit();
                    }
                }
            });
        }

        // ── Ürün adı + marka + kategori alanları tablo düzenine alınır ve
        //    ad ile açıklama için yapay zeka düğmeleri eklenir.
        private void MetinAlanlariniKur()
        {
            // Labels, boxes and lock checkboxes of the three text rows are kept. Contains here is
            // the LINQ extension over the array, and anything else on tabPage1 is disposed.
            Control[] korunacaklar =
            {
                label3, txtUrunAdi, urun_adi_kilitle,
                label4, txtMarka, marka_kilitle,
                label5, txtKategoriPath, kategori_yolu_kilitle,
            };
            // Snapshot taken before Clear, for the same reason as in ResimSekmesiniKur.
            var kapsar = tabPage1.Controls.Cast<Control>().ToList();

            // Suspending layout avoids intermediate redraws while the tab is emptied and refilled.
            tabPage1.SuspendLayout();
            tabPage1.Controls.Clear();
            foreach (var c in kapsar)
            {
                if (!korunacaklar.Contains(c)) c.Dispose();
            }

            int satir = Font.Height;
            // Four columns: label, text box, lock checkbox, and an AI button that only the first
            // row uses. AutoSize with Dock Top makes the table exactly as tall as its rows.
            var alan = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 4,
                RowCount = 3,
                Padding = new Padding(8, 10, 8, 4),
            };
            alan.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Only the text-box column stretches, taking 100 percent of the width the three
            // auto-size columns leave over.
            alan.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            alan.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            alan.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Auto-size rows let the taller name box make its own row taller without affecting the
            // others.
            for (int i = 0; i < 3; i++) alan.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var etiketler = new[] { label3, label4, label5 };
            var kutular = new[] { txtUrunAdi, txtMarka, txtKategoriPath };
            var kilitler = new[] { urun_adi_kilitle, marka_kilitle, kategori_yolu_kilitle };
            // Row i receives the label, box and lock box of the same field, because the three
            // arrays are aligned.
            for (int i = 0; i < 3; i++)
            {
                etiketler[i].AutoSize = true;
                etiketler[i].Anchor = AnchorStyles.Left;
                etiketler[i].Margin = new Padding(3, 6, 8, 3);
                kutular[i].Anchor = AnchorStyles.Left | AnchorStyles.Right;
                // Dock Fill inside a table cell stretches each box to the full column width as the
                // window resizes.
                kutular[i].Dock = DockStyle.Fill;
                kutular[i].Margin = new Padding(3, 4, 3, 4);
                kilitler[i].Anchor = AnchorStyles.Left;
                // The left margin separates each lock checkbox from its text box.
                kilitler[i].Margin = new Padding(8, 6, 3, 3);

                alan.Controls.Add(etiketler[i], 0, i);
                alan.Controls.Add(kutular[i], 1, i);
                alan.Controls.Add(kilitler[i], 2, i);
            }
            // Ürün adı bazen iki satıra taşıyor; alan en az iki satır yüksekliğinde olsun.
            txtUrunAdi.WordWrap = true;
            // The box shows at least two text lines plus 10 pixels of padding. Example: font
            // height 15 gives a minimum height of 40. The designer set txtUrunAdi to Multiline,
            // which lets it grow past one line.
            txtUrunAdi.MinimumSize = new Size(0, satir * 2 + 10);

            // Yapay_zeka_metin_duzenle supplies the button, so it looks the same as in other
            // places that use the factory.
            btnAdYz = Yapay_zeka_metin_duzenle.YenidenOlusturDugmesi();
            btnAdYz.Anchor = AnchorStyles.Left;
            // The handler is async void and disables this button itself while it works.
            btnAdYz.Click += (s, e) => MetniYapayZekaIleOlustur(DuzenlenecekAlan.Ad);
            // Column 3, row 0 places the button beside the name row only.
            alan.Controls.Add(btnAdYz, 3, 0);

            // The table becomes the tab's only child, docked to the top.
            tabPage1.Controls.Add(alan);
            tabPage1.ResumeLayout(performLayout: true);
            // On the description tab, the lower row changes from the designer's percentage to
            // auto-size so it fits the button and checkbox. The editor row keeps its percent share
            // and takes the remaining height.
            tableLayoutPanel1.RowStyles[1] = new RowStyle(SizeType.AutoSize);
            // tableLayoutPanel2 fills that row and, with GrowAndShrink, takes the height of its
            // tallest child.
            tableLayoutPanel2.Dock = DockStyle.Fill;
            tableLayoutPanel2.AutoSize = true;
            tableLayoutPanel2.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            // Its one row is auto-sized too, so the button and checkbox decide the height.
            tableLayoutPanel2.RowStyles[0] = new RowStyle(SizeType.AutoSize);

            // The lock checkbox stays in the right column set by the designer, now anchored to the
            // right edge.
            aciklama_kilitle.Anchor = AnchorStyles.Right;
            aciklama_kilitle.Margin = new Padding(3, 8, 6, 3);
            // Second AI button, for the description, built by the same factory.
            btnAciklamaYz = Yapay_zeka_metin_duzenle.YenidenOlusturDugmesi();
            btnAciklamaYz.Anchor = AnchorStyles.Left;
            btnAciklamaYz.Click += (s, e) => MetniYapayZekaIleOlustur(DuzenlenecekAlan.Aciklama);
            // The button goes into the free left column, opposite the lock checkbox.
            tableLayoutPanel2.Controls.Add(btnAciklamaYz, 0, 0);

            // The ToolTip is not added to the form's components container, so the FormClosed
            // handler below disposes it.
            var ipucu = new ToolTip();
            ipucu.SetToolTip(btnAdYz, "Ürünün tüm bilgilerinden yeni bir ad önerir; mevcut adla yan yana karşılaştırıp onaylayabilirsiniz.");
            ipucu.SetToolTip(btnAciklamaYz, "Ürünün tüm bilgilerinden yeni bir açıklama önerir; mevcut açıklamayla yan yana karşılaştırıp onaylayabilirsiniz.");
            FormClosed += (s, e) => ipucu.Dispose();

            // Düzenleyiciyi ekranı kaplayacak boyutta aç.
            WindowState = FormWindowState.Maximized;
        }
        // Yeniden oluşturmanın referans aldığı, ekrandaki son metin: editör hazır
        // değilse DB'deki versiyon kullanılır.
        private async Task<string> EditordekiAciklamaAsync()
        {
            // Any failure while reading the editor is caught, and the method then returns the
            // stored description.
            try
            {
                // CoreWebView2 stays null until EnsureCoreWebView2Async in Load has finished, so
                // reads before that go to the fallback.
                if (wvOnizleme != null && wvOnizleme.CoreWebView2 != null)
                {
                    // ExecuteScriptAsync returns the script result as JSON text: a string comes
                    // back quoted and escaped, and an undefined or null result comes back as
                    // "null".
                    string deger = await wvOnizleme.CoreWebView2.ExecuteScriptAsync(
                        "CKEDITOR.instances.editor.getData();");
                    // JSON decoding removes the quotes and escapes. An empty editor returns a
                    // quoted empty string, which passes this check and returns "" instead of the
                    // stored text.
                    if (!string.IsNullOrEmpty(deger) && deger != "null")
                        return JsonConvert.DeserializeObject<string>(deger) ?? "";
                }
            }
            catch { /* Editör hazır değil — en son kaydedilen metinle devam et. */ }
            // Fallback when the editor is absent, not ready, or returned "null".
            return dbAciklama ?? "";
        }

        // Yeni HTML'i açık CKEditor örneğine yazar; editör hazır değilse false döner.
        private async Task<bool> EditoreYazAsync(string html)
        {
            try
            {
                // Returns false before the WebView2 core exists. In that case the editor was not
                // changed.
                if (wvOnizleme == null || wvOnizleme.CoreWebView2 == null) return false;
                // SerializeObject turns the HTML into a JavaScript string literal, so quotes and
                // line breaks in it stay inside the argument to setData.
                await wvOnizleme.CoreWebView2.ExecuteScriptAsync(
                    "CKEDITOR.instances.editor.setData(" + JsonConvert.SerializeObject(html) + ");");
                // True means the script call completed, not that the editor accepted the content.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Collects everything the AI dialog needs: the current form fields, the live editor text,
        /// the first usable image address, the variant summary, and extra attribute columns from
        /// the product's stored row. The form values are read on the UI thread before the
        /// background query is awaited.
        /// </summary>
        private async Task<DuzenlemeKaynagi> MetinKaynagiAsync()
        {
            var kaynak = new DuzenlemeKaynagi
            {
                UrunKodu = GelenUrunKodu,
                Ad = txtUrunAdi.Text.Trim(),
                Marka = txtMarka.Text.Trim(),
                KategoriYolu = txtKategoriPath.Text.Trim(),
                Barkod = txtBarkod.Text.Trim(),
                Aciklama = await EditordekiAciklamaAsync(),
                ResimUrl = resimIzgarasi.IlkGecerliAdres,
                Varyantlar = VaryantOzeti(),
            };
            // Locals for the background lambda, so it does not read form properties.
            string urunKodu = GelenUrunKodu;
            string kaynakAdi = GelenKaynakAdi;
            // The database read runs off the UI thread, and its result is a column-to-text map.
            var ek = await Task.Run(() =>
            {
                // Case-insensitive keys let the lookups below match the column names in any case.
                var bilgi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    using (var conn = new SQLiteConnection(
                        "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            // SELECT * returns whatever attribute columns this table has. LIMIT 1
                            // keeps only the first match for the code and source.
                            cmd.CommandText = "SELECT * FROM urun_tablosu WHERE urun_kodu = @uk AND kaynak_adi = @ka LIMIT 1";
                            cmd.Parameters.AddWithValue("@uk", urunKodu);
                            cmd.Parameters.AddWithValue("@ka", kaynakAdi);
                            using (var okuyucu = cmd.ExecuteReader())
                            {
                                // With no matching row the map stays empty, and every extra field
                                // becomes "".
                                if (okuyucu.Read())
                                {
                                    for (int i = 0; i < okuyucu.FieldCount; i++)
                                    {
                                        // NULL becomes an empty string; any other value becomes
                                        // trimmed text.
                                        bilgi[okuyucu.GetName(i)] = okuyucu.IsDBNull(i)
                                            ? ""
                                            : Convert.ToString(okuyucu.GetValue(i)).Trim();
                                    }
                                }
                            }
                        }
                    }
                }
                catch { /* Öznitelik sütunları olmayan kaynaklarda boş kalır. */ }
                // Any error inside the try also returns the map as filled so far, usually empty.
                return bilgi;
            });
            // A missing column, an empty value and the literal "0" all count as empty. Example:
            // garanti_suresi "0" gives "".
            string Ek(string sutun)
                => ek.TryGetValue(sutun, out var deger) && deger != "0" ? deger : "";

            kaynak.Renk = Ek("renk");
            kaynak.Beden = Ek("beden");
            // YapayZekaUrunUretici.OlcuMetni builds the measurements text from the en, boy and
            // yukseklik columns.
            kaynak.Olculer = YapayZekaUrunUretici.OlcuMetni(Ek("en"), Ek("boy"), Ek("yukseklik"));
            // Trim removes the separating space when one part is empty. Example: "" and "B" give
            // "B"; "A" and "B" give "A B"; both empty give "".
            kaynak.Garanti = (Ek("garanti_suresi") + " " + Ek("garanti_tipi")).Trim();
            return kaynak;
        }

        // Varyant tablosundaki her kaydın başlık/seçenek çiftlerinden toplanan özet.
        private List<string> VaryantOzeti()
        {
            // DataSource is set in Load. Before that, or when it is not a DataTable, the summary
            // is an empty list.
            var tablo = dgvVaryantlar.DataSource as DataTable;
            if (tablo == null) return new List<string>();

            // Each variant row contributes two title/option pairs. Missing columns or NULL cells
            // give empty strings, and YapayZekaUrunUretici.VaryantOzeti turns the pairs into the
            // summary.
            var ciftler = new List<KeyValuePair<string, string>>();
            foreach (DataRow satir in tablo.Rows)
            {
                // "Başlık 1" and "Seçenek 1" are the column aliases from the variant query in
                // Load. If an alias is renamed there, this lookup silently returns "".
                ciftler.Add(new KeyValuePair<string, string>(Hucre(satir, "Başlık 1"), Hucre(satir, "Seçenek 1")));
                ciftler.Add(new KeyValuePair<string, string>(Hucre(satir, "Başlık 2"), Hucre(satir, "Seçenek 2")));
            }
            return YapayZekaUrunUretici.VaryantOzeti(ciftler);

            // A local function that captures tablo, so it checks column existence on the same
            // table being read.
            string Hucre(DataRow satir, string sutun)
                => tablo.Columns.Contains(sutun) && satir[sutun] != DBNull.Value
                    ? Convert.ToString(satir[sutun]) : "";
        }

        // Mevcut metinle önerilen metni yan yana karşılaştırıp (bknz.
        // Yapay_zeka_metin_duzenle) düzenleyebilirsiniz. Onaylanan metin
        // doğrudan ürüne kaydedilip kilitleniyor.
        private async void MetniYapayZekaIleOlustur(DuzenlenecekAlan alan)
        {
            // ad is true for the product name; every other value of alan is handled as the
            // description.
            bool ad = alan == DuzenlenecekAlan.Ad;
            Button dugme = ad ? btnAdYz : btnAciklamaYz;
            // The button stays disabled until the finally block, so a second click cannot start
            // another dialog.
            dugme.Enabled = false;
            string onaylanan;
            try
            {
                // Collecting the data awaits a database read, so the form may close meanwhile. The
                // IsDisposed checks stop work on a closed form.
                var kaynak = await MetinKaynagiAsync();
                if (IsDisposed) return;
                // The name is compared as is. The description is turned into plain text with
                // DuzMetin, and the approved text is turned back into HTML further down.
                string mevcut = ad ? kaynak.Ad : YapayZekaUrunServisi.DuzMetin(kaynak.Aciklama);
                // The dialog is modal over this form and is disposed by the using block on every
                // exit path.
                using (var pencere = new Yapay_zeka_metin_duzenle(kaynak, alan, mevcut, markaCikar: false,
                    hemenKaydedilir: true))
                {
                    // Any result other than OK returns without changing anything; finally still
                    // re-enables the button.
                    if (pencere.ShowDialog(this) != DialogResult.OK) return;
                    onaylanan = pencere.OnaylananMetin;
                }
            }
            finally { if (!IsDisposed) dugme.Enabled = true; }

            // An empty or whitespace-only approval is treated as nothing to save.
            if (string.IsNullOrWhiteSpace(onaylanan) || IsDisposed) return;

            string not = "";
            string deger;
            if (ad)
            {
                // The approved name goes into the text box and its lock box is checked, so a later
                // Kaydet also stores it locked.
                deger = onaylanan.Trim();
                txtUrunAdi.Text = deger;
                urun_adi_kilitle.Checked = true;
            }
            else
            {
                // The approved description is converted to HTML and kept in dbAciklama, so
                // fallbacks and a later Kaydet use it even if the editor cannot be updated.
                deger = YapayZekaUrunUretici.DuzMetindenHtml(onaylanan);
                dbAciklama = deger;
                aciklama_kilitle.Checked = true;
                // Kaydet reads the editor first. If the editor could not be rewritten, Kaydet
                // would store its older text, which is what the appended note warns about.
                if (!await EditoreYazAsync(deger))
                    not = "\n\nAçıklama düzenleyicisi yenilenemedi; eski metnin geri yazılmaması için bu pencereyi Kaydet'e basmadan kapatın.";
            }
            if (IsDisposed) return;
            // The column name is one of two fixed literals, and the matching lock flag is set to 1
            // in MetniKaydetAsync.
            await MetniKaydetAsync(ad ? "urun_adi" : "aciklama", deger, ad ? "Yeni ürün adı" : "Yeni açıklama", not);
        }

        /// <summary>
        /// Writes one text column to the main table, then the same value with its _kilit flag set
        /// to 1 to the lock row. sutun must name a column in both tables, with a matching _kilit
        /// column in the lock table. Errors are shown in a message box rather than thrown.
        /// </summary>
        private async Task MetniKaydetAsync(string sutun, string deger, string ne, string not)
        {
            // One timestamp is used for both tables.
            string tarih = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Locals for the background lambda, so it does not read form properties.
            string urunKodu = GelenUrunKodu, kaynakAdi = GelenKaynakAdi;
            try
            {
                // Both writes run on a thread-pool thread, so the UI stays responsive.
                await Task.Run(() =>
                {
                    using (var conn = new SQLiteConnection(
                        "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            // Only the column name is concatenated. The value, timestamp and keys
                            // go through parameters.
                            cmd.CommandText = "UPDATE urun_tablosu SET " + sutun +
                                " = @d, guncellenme_tarihi = @tarih WHERE urun_kodu = @uk AND kaynak_adi = @ka";
                            cmd.Parameters.AddWithValue("@d", deger);
                            cmd.Parameters.AddWithValue("@tarih", tarih);
                            cmd.Parameters.AddWithValue("@uk", urunKodu);
                            cmd.Parameters.AddWithValue("@ka", kaynakAdi);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // The lock table is in a separate file, so this transaction covers only the
                    // lock row, not the main-table update above.
                    using (var conn = new SQLiteConnection(KilitDb))
                    {
                        conn.Open();
                        using (var tx = conn.BeginTransaction())
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.Parameters.AddWithValue("@d", deger);
                            cmd.Parameters.AddWithValue("@tarih", tarih);
                            cmd.Parameters.AddWithValue("@uk", urunKodu);
                            cmd.Parameters.AddWithValue("@ka", kaynakAdi);
                            // Same create-if-missing then update sequence as in
                            // ResimleriKaydetAsync. Other columns of an existing lock row are left
                            // as they were.
                            cmd.CommandText = "INSERT OR IGNORE INTO kilitli_urunler (kaynak_adi, urun_kodu) VALUES (@ka, @uk)";
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = "UPDATE kilitli_urunler SET " + sutun +
                                " = @d, " + sutun + "_kilit = 1, guncellenme_tarihi = @tarih WHERE kaynak_adi = @ka AND urun_kodu = @uk";
                            cmd.ExecuteNonQuery();
                            tx.Commit();
                        }
                    }
                });
                // The IsDisposed checks cover the form being closed while the background write
                // ran. The note is empty unless the editor could not be updated.
                if (!IsDisposed) MessageBox.Show(this, ne + " ürüne kaydedildi ve kilitlendi." + not,
                    "Kaydedildi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The approved text is already in the form control or in dbAciklama, which Kaydet
                // can still store.
                if (!IsDisposed) MessageBox.Show(this, ne + " onaylandı ama ürüne kaydedilemedi: " + ex.Message +
                    "\n\nMetin ekrandaki alana yazıldı; Kaydet'e basarak kaydedebilirsiniz.",
                    "Kayıt Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The order matters. InitializeComponent creates the controls that the two setup methods
        /// rearrange, and MetinAlanlariniKur also changes the designer's description-tab layout.
        /// </summary>
        public UrunDuzenle()
        {
            InitializeComponent();
            ResimSekmesiniKur();
            MetinAlanlariniKur();
            // Hands panel1 and the key "urun-duzenle" to KilavuzDugmesi.SagUsteKoy.
            KilavuzDugmesi.SagUsteKoy(panel1, "urun-duzenle");
        }

        /// <summary>
        /// The caller must set both properties before showing the form. Load, Kaydet and the
        /// immediate saves all filter on this pair.
        /// </summary>
        public string GelenUrunKodu { get; set; }
        public string GelenKaynakAdi { get; set; }

        /// <summary>
        /// Used by Load and Kaydet. Unlike the strings in the immediate-save paths, it sets no WAL
        /// mode or BusyTimeout.
        /// </summary>
        string connectionString = "Data Source=opencartdb.sqlite;Version=3;";
        /// <summary>
        /// Lock-database string for Load and Kaydet, also without a BusyTimeout.
        /// </summary>
        string kilitConnString = "Data Source=ozel_ayarlar.sqlite;Version=3;";
        /// <summary>
        /// Last known description HTML. Load sets it, an approved AI description replaces it, and
        /// it is the fallback whenever the editor cannot be read.
        /// </summary>
        private string dbAciklama = "";

        /// <summary>
        /// Fills the form in order: the product row, the lock flags, the variant grid, then the
        /// editor. A failure in the product or variant part jumps to the outer catch and also skips
        /// the editor setup.
        /// </summary>
        private async void UrunDuzenle_Load(object sender, EventArgs e)
        {
            // The header boxes are set here and again at the end, so they show the pair even when
            // loading fails.
            txtUrunKodu.Text = GelenUrunKodu;
            txtKaynakAdi.Text = GelenKaynakAdi;

            // SADECE sayı ve virgül kabul et
            numFiyat.KeyPress += Fiyat_KeyPress;
            // Both price boxes share the key filter; numDesi and numStok do not use it.
            numPiyasaFiyati.KeyPress += Fiyat_KeyPress;

            try
            {
                using (var conn = new SQLiteConnection(connectionString))
                {
                    await conn.OpenAsync();

                    // Ürün Bilgileri (Stok ve Fiyatlar dahil)
                    using (var cmd = conn.CreateCommand())
                    {
                        // A correlated subquery counts the variants with the same code and source.
                        // If no row matches, the controls keep their designer defaults and
                        // dbAciklama stays "".
                        cmd.CommandText = @"
                    SELECT *, 
                    (SELECT COUNT(*) FROM urun_varyantlari v WHERE v.urun_kodu = urun_tablosu.urun_kodu AND v.kaynak_adi = urun_tablosu.kaynak_adi) AS varyant_sayisi 
                    FROM urun_tablosu 
                    WHERE urun_kodu = @uk AND kaynak_adi = @ka";

                        cmd.Parameters.AddWithValue("@uk", GelenUrunKodu);
                        cmd.Parameters.AddWithValue("@ka", GelenKaynakAdi);

                        using (var dr = await cmd.ExecuteReaderAsync())
                        {
                            if (await dr.ReadAsync())
                            {
                                // DBNull.ToString() returns "", so NULL columns leave the boxes
                                // blank.
                                txtUrunAdi.Text = dr["urun_adi"]?.ToString();
                                txtMarka.Text = dr["marka"]?.ToString();
                                txtKategoriPath.Text = dr["kategori_yolu"]?.ToString();
                                txtBarkod.Text = dr["barkod"]?.ToString();

                                // Resimler
                                txtResim1.Text = dr["resim_1"]?.ToString();
                                txtResim2.Text = dr["resim_2"]?.ToString();
                                txtResim3.Text = dr["resim_3"]?.ToString();
                                txtResim4.Text = dr["resim_4"]?.ToString();
                                txtResim5.Text = dr["resim_5"]?.ToString();
                                txtResim6.Text = dr["resim_6"]?.ToString();
                                txtResim7.Text = dr["resim_7"]?.ToString();
                                txtResim8.Text = dr["resim_8"]?.ToString();
                                txtResim9.Text = dr["resim_9"]?.ToString();
                                txtResim10.Text = dr["resim_10"]?.ToString();

                                // Kaydet stores decimals with a dot. A comma is turned into a dot
                                // and the text is read with InvariantCulture, so "12.50" and
                                // "12,50" both read as 12.50 under any culture. A value outside
                                // the control's 0–99999999 range throws and jumps to the outer
                                // catch, leaving the remaining fields unloaded.
                                if (dr["fiyat"] != DBNull.Value && decimal.TryParse(dr["fiyat"].ToString().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal fiyat))
                                    numFiyat.Value = fiyat;

                                // Same comma-to-dot, invariant parsing as the purchase price
                                // above.
                                if (dr["piyasa_fiyati"] != DBNull.Value && decimal.TryParse(dr["piyasa_fiyati"].ToString().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal piyasaff))
                                    numPiyasaFiyati.Value = piyasaff;

                                // numDesi has no DecimalPlaces set, so a fractional desi is
                                // rounded for display.
                                if (dr["desi"] != DBNull.Value && decimal.TryParse(dr["desi"].ToString().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal desi))
                                    numDesi.Value = desi;

                                // Stock is converted without the comma handling. A value outside
                                // the control's 0 to 99999999 range also throws into the outer
                                // catch.
                                numStok.Value = dr["stok"] != DBNull.Value ? Convert.ToDecimal(dr["stok"]) : 0;
                                // The combo is not DropDownList, so a stored rate that is not one
                                // of 0, 1, 10 or 20 still appears as text.
                                cmbKdv.Text = dr["kdv_orani"]?.ToString();

                                // COUNT(*) yields 0 rather than NULL when there are no variants,
                                // so the count is always shown.
                                lblVaryantBilgi.Text = dr["varyant_sayisi"] != DBNull.Value ? "Varyant Sayısı: " + dr["varyant_sayisi"].ToString() : "Varyant Sayısı: 0";
                                // When the date is NULL, the label keeps its designer text.
                                if (dr["guncellenme_tarihi"] != DBNull.Value)
                                    lblSonGuncelleme.Text = "Son Güncelleme: " + dr["guncellenme_tarihi"].ToString();

                                // Kept for the editor page below and for every fallback.
                                dbAciklama = dr["aciklama"]?.ToString() ?? "";
                            }
                        }
                    }

                    // Kilit bilgilerini yükle
                    try
                    {
                        // Separate file. Any error here, such as a missing table or column, is
                        // swallowed, and the checkboxes stay unchecked.
                        using (var connKilit = new SQLiteConnection(kilitConnString))
                        {
                            await connKilit.OpenAsync();
                            using (var cmd = connKilit.CreateCommand())
                            {
                                // This column list must match the names read below; a column
                                // missing in the file makes the whole lock load fail silently.
                                cmd.CommandText = @"SELECT 
                            urun_adi_kilit, marka_kilit, kategori_yolu_kilit, aciklama_kilit,
                            fiyat_kilit, piyasa_fiyati_kilit, stok_kilit, kdv_orani_kilit, desi_kilit,
                            resim_1_kilit, resim_2_kilit, resim_3_kilit, resim_4_kilit, resim_5_kilit,
                            resim_6_kilit, resim_7_kilit, resim_8_kilit, resim_9_kilit, resim_10_kilit 
                            FROM kilitli_urunler WHERE urun_kodu = @uk AND kaynak_adi = @ka";

                                cmd.Parameters.AddWithValue("@uk", GelenUrunKodu);
                                cmd.Parameters.AddWithValue("@ka", GelenKaynakAdi);

                                using (var dr = await cmd.ExecuteReaderAsync())
                                {
                                    if (await dr.ReadAsync())
                                    {
                                        // Flags are compared as the text "1". Any other value,
                                        // including NULL, leaves the box unchecked.
                                        urun_adi_kilitle.Checked = dr["urun_adi_kilit"].ToString() == "1";
                                        marka_kilitle.Checked = dr["marka_kilit"].ToString() == "1";
                                        kategori_yolu_kilitle.Checked = dr["kategori_yolu_kilit"].ToString() == "1";
                                        aciklama_kilitle.Checked = dr["aciklama_kilit"].ToString() == "1";
                                        // fiyat_kilit maps to alis_fiyati_kilitle and
                                        // piyasa_fiyati_kilit to liste_fiyati_kilitle. Kaydet
                                        // writes them back with the same mapping.
                                        alis_fiyati_kilitle.Checked = dr["fiyat_kilit"].ToString() == "1";
                                        liste_fiyati_kilitle.Checked = dr["piyasa_fiyati_kilit"].ToString() == "1";
                                        stok_kilitle.Checked = dr["stok_kilit"].ToString() == "1";
                                        kdv_orani_kilitle.Checked = dr["kdv_orani_kilit"].ToString() == "1";
                                        desi_kilitle.Checked = dr["desi_kilit"].ToString() == "1";

                                        // Resimler
                                        resim1_kilitle.Checked = dr["resim_1_kilit"].ToString() == "1"; resim2_kilitle.Checked = dr["resim_2_kilit"].ToString() == "1";
                                        resim3_kilitle.Checked = dr["resim_3_kilit"].ToString() == "1"; resim4_kilitle.Checked = dr["resim_4_kilit"].ToString() == "1";
                                        resim5_kilitle.Checked = dr["resim_5_kilit"].ToString() == "1"; resim6_kilitle.Checked = dr["resim_6_kilit"].ToString() == "1";
                                        resim7_kilitle.Checked = dr["resim_7_kilit"].ToString() == "1"; resim8_kilitle.Checked = dr["resim_8_kilit"].ToString() == "1";
                                        resim9_kilitle.Checked = dr["resim_9_kilit"].ToString() == "1"; resim10_kilitle.Checked = dr["resim_10_kilit"].ToString() == "1";
                                    }
                                }
                            }
                        }
                    }
                    catch { /* Kilit yüklenirken hata olursa pas geç */ }

                    // Varyant Tablosu
                    using (var cmd = new SQLiteCommand(@"SELECT 
                 varyant_barkod AS [Barkod],
                 varyant_degeri_1 AS [Seçenek 1], 
                 varyant_degeri_2 AS [Seçenek 2],
                 varyant_stok AS [Stok], 
                 varyant_fiyat AS [Fiyat],
                 varyant_resim_1 AS [Resim 1],
                 varyant_basligi_1 AS [Başlık 1],
                 varyant_basligi_2 AS [Başlık 2],
                 guncellenme_tarihi AS [Son Güncelleme]
                 FROM urun_varyantlari 
                 WHERE urun_kodu = @uk AND kaynak_adi = @ka", conn))
                    {
                        // The variant query reuses the already open product connection.
                        cmd.Parameters.AddWithValue("@uk", GelenUrunKodu);
                        cmd.Parameters.AddWithValue("@ka", GelenKaynakAdi);
                        // The adapter runs the query and fills the table with one column per
                        // alias.
                        using (var adp = new SQLiteDataAdapter(cmd))
                        {
                            var dt = new DataTable();
                            adp.Fill(dt);
                            // The aliases become the column headers, and VaryantOzeti reads the
                            // Başlık and Seçenek columns by these names.
                            dgvVaryantlar.DataSource = dt;
                            // Variants are shown read-only; Kaydet does not write them.
                            dgvVaryantlar.ReadOnly = true;
                            dgvVaryantlar.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                        }
                    }
                }

                // Açıklama, WebView2 içinde CDN'den yüklenen CKEditor ile düzenleniyor.
                try
                {
                    // EnsureCoreWebView2Async must finish before NavigateToString, and before the
                    // CoreWebView2 checks in the other methods can pass.
                    var wv = wvOnizleme;
                    CoreWebView2Environment env = await WebView2Ortami.AlAsync();
                    await wv.EnsureCoreWebView2Async(env);

                    // A single textarea with id 'editor' becomes the CKEditor instance that the
                    // other methods reach as CKEDITOR.instances.editor. allowedContent true keeps
                    // the stored HTML as given.
                    string ckeditorHtml = @"
            <!DOCTYPE html>
            <html>
            <head>
                <meta charset='utf-8'>
                <style>
                    body { font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; margin: 0; padding: 10px; background-color: #f3f4f6; }
                    textarea { width: 100%; height: 100%; }
                </style>
                <script src='https://cdn.ckeditor.com/4.22.1/standard/ckeditor.js'></script>
            </head>
            <body>
                <textarea id='editor' name='editor'>VERIYI_BURAYA_KOYACAGIZ</textarea>
                <script>
                    CKEDITOR.replace('editor', {
                        height: 380,
                        allowedContent: true,
                        versionCheck: false
                    });
                </script>
            </body>
            </html>";

                    // HTML-encoding places the description as text inside the textarea, and
                    // CKEditor then reads it back as HTML. Example: "<p>a</p>" is written as
                    // "&lt;p&gt;a&lt;/p&gt;" and shows as a paragraph.
                    ckeditorHtml = ckeditorHtml.Replace("VERIYI_BURAYA_KOYACAGIZ", System.Net.WebUtility.HtmlEncode(dbAciklama ?? ""));
                    // The editor script loads after navigation. Until it is ready, reads of the
                    // editor end in the callers' fallbacks to dbAciklama.
                    wvOnizleme.NavigateToString(ckeditorHtml);
                }
                catch (Exception wvEx)
                {
                    // Only warns. With CoreWebView2 still null, Kaydet writes dbAciklama
                    // unchanged.
                    MessageBox.Show(
                        "Açıklama düzenleyicisi açılamadı (WebView2): " + wvEx.Message +
                        "\n\nKaydederseniz ürünün açıklaması değiştirilmeden korunur.",
                        "Açıklama düzenleyicisi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // Covers the product query, the variant query and value-range errors; controls
                // filled before the error keep their values.
                MessageBox.Show("Veriler yüklenirken hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Sets the header boxes again, whether or not loading succeeded.
            txtUrunKodu.Text = GelenUrunKodu;
            txtKaynakAdi.Text = GelenKaynakAdi;
        }

        // *****************************************************************
        // KAYDET BUTONU (WYSIWYG VE KİLİT GÜNCELLEMESİ)
        // *****************************************************************
        private async void btnKaydet_Click(object sender, EventArgs e)
        {
            // Defaults to the stored description, so a missing or unready editor keeps the last
            // known text.
            string temizAciklama = dbAciklama;
            try
            {
                if (wvOnizleme != null && wvOnizleme.CoreWebView2 != null)
                {
                    // The result is JSON text: a quoted, escaped string, or "null" when nothing is
                    // returned.
                    string jsDeger = await wvOnizleme.CoreWebView2.ExecuteScriptAsync("CKEDITOR.instances.editor.getData();");
                    // "null" or a result shorter than two characters keeps the default.
                    if (jsDeger != "null" && jsDeger.Length >= 2)
                    {
                        // Strips the surrounding quotes, and Regex.Unescape turns escape sequences
                        // back into characters. Example: "\"<p>x</p>\"" becomes <p>x</p>.
                        string iciVeri = jsDeger.Substring(1, jsDeger.Length - 2);
                        temizAciklama = System.Text.RegularExpressions.Regex.Unescape(iciVeri);
                    }
                }
            }
            catch { }

            // Any exception below is shown as a save error, and the form stays open.
            try
            {
                // The main table is updated first. The lock row is written only if this update
                // matched a row.
                using (var conn = new SQLiteConnection(connectionString))
                {
                    await conn.OpenAsync();

                    // 1. Ana Ürün Tablosunu güncelle
                    using (var cmd = conn.CreateCommand())
                    {
                        // Every editable field is written in one statement, whether or not its
                        // lock box is checked.
                        cmd.CommandText = @"UPDATE urun_tablosu SET 
                                    urun_adi = @ad, 
                                    marka = @marka, 
                                    kategori_yolu = @kat, 
                                    fiyat = @fiyat, 
                                    stok = @stok, 
                                    piyasa_fiyati = @piyasa,
                                    kdv_orani = @kdv,
                                    desi = @desi,
                                    resim_1 = @r1, 
                                    resim_2 = @r2, 
                                    resim_3 = @r3, 
                                    resim_4 = @r4, 
                                    resim_5 = @r5, 
                                    resim_6 = @r6, 
                                    resim_7 = @r7, 
                                    resim_8 = @r8, 
                                    resim_9 = @r9, 
                                    resim_10 = @r10, 
                                    guncellenme_tarihi = @tarih,
                                    aciklama = @aciklama
                                    WHERE urun_kodu = @uk AND kaynak_adi = @ka";

                        cmd.Parameters.AddWithValue("@ad", txtUrunAdi.Text.Trim());
                        cmd.Parameters.AddWithValue("@marka", txtMarka.Text.Trim());
                        cmd.Parameters.AddWithValue("@kat", txtKategoriPath.Text.Trim());

                        // Decimals are stored as invariant text with a dot, which the parsing in
                        // Load accepts. Example: 12.5 becomes "12.50" with DecimalPlaces 2.
                        cmd.Parameters.AddWithValue("@fiyat", numFiyat.Value.ToString(CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("@piyasa", numPiyasaFiyati.Value.ToString(CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("@desi", numDesi.Value.ToString(CultureInfo.InvariantCulture));
                        // The stock control has no decimal places, so the cast drops nothing.
                        cmd.Parameters.AddWithValue("@stok", (int)numStok.Value);
                        // The combo's free text is stored as is.
                        cmd.Parameters.AddWithValue("@kdv", cmbKdv.Text);
                        cmd.Parameters.AddWithValue("@r1", txtResim1.Text.Trim());
                        cmd.Parameters.AddWithValue("@r2", txtResim2.Text.Trim());
                        cmd.Parameters.AddWithValue("@r3", txtResim3.Text.Trim());
                        cmd.Parameters.AddWithValue("@r4", txtResim4.Text.Trim());
                        cmd.Parameters.AddWithValue("@r5", txtResim5.Text.Trim());
                        cmd.Parameters.AddWithValue("@r6", txtResim6.Text.Trim());
                        cmd.Parameters.AddWithValue("@r7", txtResim7.Text.Trim());
                        cmd.Parameters.AddWithValue("@r8", txtResim8.Text.Trim());
                        cmd.Parameters.AddWithValue("@r9", txtResim9.Text.Trim());
                        cmd.Parameters.AddWithValue("@r10", txtResim10.Text.Trim());

                        cmd.Parameters.AddWithValue("@tarih", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@uk", GelenUrunKodu);
                        cmd.Parameters.AddWithValue("@ka", GelenKaynakAdi);
                        cmd.Parameters.AddWithValue("@aciklama", temizAciklama);

                        // Zero affected rows means no product has this code and source; the user
                        // is warned, and the lock table is not touched.
                        if (await cmd.ExecuteNonQueryAsync() > 0)
                        {
                            // After a successful update, clears the cached data that
                            // UrunAdiKelimeKurali holds for this source.
                            Services.UrunAdiKelimeKurali.BilgiOnbelleginiBosalt(GelenKaynakAdi);
                            // 2. Kilit Durumlarını Güncelle
                            try
                            {
                                // A failure here only warns. The success message and the close
                                // still follow.
                                using (var connKilit = new SQLiteConnection(kilitConnString))
                                {
                                    await connKilit.OpenAsync();
                                    using (var cmdKilit = connKilit.CreateCommand())
                                    {
                                        // REPLACE writes a complete row. On a uniqueness conflict
                                        // SQLite deletes the old row first, so every value and
                                        // flag comes from the form.
                                        cmdKilit.CommandText = @"REPLACE INTO kilitli_urunler 
                                (
                                    kaynak_adi, urun_kodu, urun_adi, urun_adi_kilit, marka, marka_kilit, 
                                    kategori_yolu, kategori_yolu_kilit, aciklama, aciklama_kilit,
                                    fiyat, fiyat_kilit, piyasa_fiyati, piyasa_fiyati_kilit, 
                                    stok, stok_kilit, kdv_orani, kdv_orani_kilit, desi, desi_kilit, 
                                    resim_1, resim_1_kilit, resim_2, resim_2_kilit, resim_3, resim_3_kilit, 
                                    resim_4, resim_4_kilit, resim_5, resim_5_kilit, resim_6, resim_6_kilit, 
                                    resim_7, resim_7_kilit, resim_8, resim_8_kilit, resim_9, resim_9_kilit, 
                                    resim_10, resim_10_kilit, guncellenme_tarihi
                                ) 
                                VALUES 
                                (
                                    @ka, @uk, @ad, @ad_k, @mar, @mar_k, 
                                    @kat, @kat_k, @aci, @aci_k,
                                    @fiy, @fiy_k, @piy, @piy_k, 
                                    @st, @st_k, @kdv, @kdv_k, @ds, @ds_k, 
                                    @r1, @r1_k, @r2, @r2_k, @r3, @r3_k, 
                                    @r4, @r4_k, @r5, @r5_k, @r6, @r6_k, 
                                    @r7, @r7_k, @r8, @r8_k, @r9, @r9_k, 
                                    @r10, @r10_k, @tarih
                                )";

                                        cmdKilit.Parameters.AddWithValue("@ka", GelenKaynakAdi);
                                        cmdKilit.Parameters.AddWithValue("@uk", GelenUrunKodu);
                                        // Each field value is paired with its lock box as 1 or 0.
                                        cmdKilit.Parameters.AddWithValue("@ad", txtUrunAdi.Text.Trim()); cmdKilit.Parameters.AddWithValue("@ad_k", urun_adi_kilitle.Checked ? 1 : 0);
                                        cmdKilit.Parameters.AddWithValue("@mar", txtMarka.Text.Trim()); cmdKilit.Parameters.AddWithValue("@mar_k", marka_kilitle.Checked ? 1 : 0);
                                        cmdKilit.Parameters.AddWithValue("@kat", txtKategoriPath.Text.Trim()); cmdKilit.Parameters.AddWithValue("@kat_k", kategori_yolu_kilitle.Checked ? 1 : 0);
                                        cmdKilit.Parameters.AddWithValue("@aci", temizAciklama); cmdKilit.Parameters.AddWithValue("@aci_k", aciklama_kilitle.Checked ? 1 : 0);

                                        // The purchase price pairs with alis_fiyati_kilitle and
                                        // the list price with liste_fiyati_kilitle, matching the
                                        // mapping used in Load.
                                        cmdKilit.Parameters.AddWithValue("@fiy", numFiyat.Value.ToString(CultureInfo.InvariantCulture)); cmdKilit.Parameters.AddWithValue("@fiy_k", alis_fiyati_kilitle.Checked ? 1 : 0);
                                        cmdKilit.Parameters.AddWithValue("@piy", numPiyasaFiyati.Value.ToString(CultureInfo.InvariantCulture)); cmdKilit.Parameters.AddWithValue("@piy_k", liste_fiyati_kilitle.Checked ? 1 : 0);
                                        cmdKilit.Parameters.AddWithValue("@st", (int)numStok.Value); cmdKilit.Parameters.AddWithValue("@st_k", stok_kilitle.Checked ? 1 : 0);
                                        cmdKilit.Parameters.AddWithValue("@kdv", cmbKdv.Text); cmdKilit.Parameters.AddWithValue("@kdv_k", kdv_orani_kilitle.Checked ? 1 : 0);
                                        cmdKilit.Parameters.AddWithValue("@ds", numDesi.Value.ToString(CultureInfo.InvariantCulture)); cmdKilit.Parameters.AddWithValue("@ds_k", desi_kilitle.Checked ? 1 : 0);

                                        // The image values and flags come from the same boxes the
                                        // grid holds.
                                        cmdKilit.Parameters.AddWithValue("@r1", txtResim1.Text.Trim()); cmdKilit.Parameters.AddWithValue("@r1_k", resim1_kilitle.Checked ? 1 : 0);
                                        cmdKilit.Parameters.AddWithValue("@r2", txtResim2.Text.Trim()); cmdKilit.Parameters.AddWithValue("@r2_k", resim2_kilitle.Checked ? 1 : 0);
                                        cmdKilit.Parameters.AddWithValue("@r3", txtResim3.Text.Trim()); cmdKilit.Parameters.AddWithValue("@r3_k", resim3_kilitle.Checked ? 1 : 0);
                                        cmdKilit.Parameters.AddWithValue("@r4", txtResim4.Text.Trim()); cmdKilit.Parameters.AddWithValue("@r4_k", resim4_kilitle.Checked ? 1 : 0);
                                        cmdKilit.Parameters.AddWithValue("@r5", txtResim5.Text.Trim()); cmdKilit.Parameters.AddWithValue("@r5_k", resim5_kilitle.Checked ? 1 : 0);
                                        cmdKilit.Parameters.AddWithValue("@r6", txtResim6.Text.Trim()); cmdKilit.Parameters.AddWithValue("@r6_k", resim6_kilitle.Checked ? 1 : 0);
                                        cmdKilit.Parameters.AddWithValue("@r7", txtResim7.Text.Trim()); cmdKilit.Parameters.AddWithValue("@r7_k", resim7_kilitle.Checked ? 1 : 0);
                                        cmdKilit.Parameters.AddWithValue("@r8", txtResim8.Text.Trim()); cmdKilit.Parameters.AddWithValue("@r8_k", resim8_kilitle.Checked ? 1 : 0);
                                        cmdKilit.Parameters.AddWithValue("@r9", txtResim9.Text.Trim()); cmdKilit.Parameters.AddWithValue("@r9_k", resim9_kilitle.Checked ? 1 : 0);
                                        cmdKilit.Parameters.AddWithValue("@r10", txtResim10.Text.Trim()); cmdKilit.Parameters.AddWithValue("@r10_k", resim10_kilitle.Checked ? 1 : 0);

                                        cmdKilit.Parameters.AddWithValue("@tarih", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                        await cmdKilit.ExecuteNonQueryAsync();
                                    }
                                }
                            }
                            catch (Exception eKilit)
                            {
                                MessageBox.Show("Kilit bilgisi kaydedilemedi: " + eKilit.Message, "Kilit Hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }

                            // Shown even when the lock write above failed.
                            MessageBox.Show("Ürün bilgileri başarıyla güncellendi.", "Başarılı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // Setting DialogResult to OK lets a ShowDialog caller see that the
                            // save went through, and Close ends the form.
                            this.DialogResult = DialogResult.OK;
                            this.Close();
                        }
                        else
                        {
                            // No product row matched, so nothing was written in either database.
                            MessageBox.Show("Güncellenecek kayıt bulunamadı!", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers opening the file and the main update; the form stays open for another
                // try.
                MessageBox.Show("Kaydetme hatası: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Key filter for the two price boxes. It allows control keys, digits and a single comma,
        /// and blocks the dot and every other character.
        /// </summary>
        private void Fiyat_KeyPress(object sender, KeyPressEventArgs e)
        {
            NumericUpDown isNum = sender as NumericUpDown;
            // Ignores senders that are not NumericUpDown, so the handler can only be attached to
            // those.
            if (isNum == null) return;

            // Nokta tuşunu engelliyoruz (virgül gerçek ondalık ayırıcıyı temsil ediyor)
            if (e.KeyChar == '.')
            {
                // The dot is always blocked, so the comma is the only separator that can be typed.
                e.Handled = true;
                return;
            }

            // Eğer tuş kontrol tuşu değilse VE rakam DEĞİLSE VE virgül DEĞİLSE -> Engelle
            // (Backspace bir kontrol karakteridir, silebilmek için izin verilmelidir)
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != ',')
            {
                // Backspace and other control characters pass through because they fail the first
                // test.
                e.Handled = true;
            }
            else if (e.KeyChar == ',')
            {
                // Zaten bir virgül varsa bir tane daha yazılmasını engelle
                if (isNum.Text.Contains(","))
                {
                    // Text is the whole displayed value, so when it already shows a comma, such as
                    // 12,50, another comma is refused until that one is deleted.
                    e.Handled = true;
                }
            }
        }
    }
}
