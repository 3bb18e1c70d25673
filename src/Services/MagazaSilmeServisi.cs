/*
 * Removes a store first from this machine and then from the central server, starting from a "Sil"
 * button column that SilKolonuKur adds to a store grid. A click on that column reads the store
 * name and id from the row and shows a countdown confirmation dialog. YerelTemizle then runs on a
 * background thread and deletes matching rows from each .sqlite file in the application folder.
 * Only when it reports no errors does MerkezeTasiAsync post the store to the server, and only when
 * that succeeds is the row removed from the grid. The public helpers for store spellings, platform
 * spellings, table ownership and marketplace keys decide which tables and rows YerelTemizle
 * deletes.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Mağaza ayarı ekranlarındaki "Sil" hücreleri. Bir mağaza önce BU BİLGİSAYARDAN
    /// temizlenir (uygulama klasöründeki tüm .sqlite dosyalarında mağazaya ait ayarlar),
    /// ardından merkezde kullanılmayan mağazalara taşınır (magaza_tasi.php).
    /// 
    /// Yalnızca grid'de gösterilen mağaza silinir.
    /// </summary>
    public static class MagazaSilmeServisi
    {
        /// <summary>
        /// Endpoint that MerkezeTasiAsync posts the JSON body to; it is used nowhere else in this
        /// class.
        /// </summary>
        private const string TasiUrl =
            "https://api.pazaryeri-sync.example/opencart_pazaryeri_entegrasyonu/magaza_tasi.php";

        /// <summary>
        /// Grids that already have the click handler attached, shared by every screen because the
        /// field is static; all access goes through a lock on the set itself.
        /// </summary>
        private static readonly HashSet<DataGridView> _kurulanlar = new HashSet<DataGridView>();

        // Ürün, ürün bazlı eşleştirme ve katalog tabloları mağaza silmede KORUNUR.
        private static readonly HashSet<string> _dokunulmazTablolar =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "urun_bazli_kategori_eslestirme",
                "urun_bazli_kategori_eslestirme_detay",
                "trendyol_urun_eslestirme",
                "trendyol_urun_eslestirme_detay",
                "trendyol_urun_varyant_eslestirme",
                "katalog_eslesme",
                "urun_tablosu",
                "kategori_listesi"
            };

        // Ana tablo → (çocuk tablo, çocuktaki ana tablo id kolonu)
        private static readonly Dictionary<string, Tuple<string, string>> _cocukTablolar =
            new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase)
            {
                { "kategori_eslestirme", Tuple.Create("kategori_eslestirme_detay", "eslestirme_id") },
                { "trendyol_batch_requests", Tuple.Create("trendyol_batch_items", "batch_id") }
            };

        /// <summary>
        /// Adds the button column and attaches the click that starts deletion. platform, adiKolon
        /// and idKolon are captured by the click lambda, so each grid keeps its own store name
        /// column, id column and platform. Calling this again for the same grid, for example on
        /// reload or a tab switch, adds neither a second column nor a second click handler.
        /// </summary>
        public static void SilKolonuKur(DataGridView grid, string platform,
                                        string adiKolon, string idKolon)
        {
            // A null grid is ignored without an error.
            if (grid == null) return;

            // The column is looked up by name, so when a column called magaza_sil already exists,
            // neither the column nor the RowsAdded handler is added again.
            if (!grid.Columns.Contains("magaza_sil"))
            {
                // With UseColumnTextForButtonValue false, each button shows its own cell Value;
                // that is why "Sil" is written into every row below, and why a single row can show
                // "Siliniyor..." while the others keep "Sil".
                var sil = new DataGridViewButtonColumn
                {
                    Name = "magaza_sil",
                    HeaderText = "",                    // başlık boş; buton herkese tanıdık
                    Text = "Sil",
                    UseColumnTextForButtonValue = false,
                    Width = 70,
                    SortMode = DataGridViewColumnSortMode.NotSortable
                };

                grid.Columns.Add(sil);
                // Labels rows as they are added. The range runs from RowIndex to RowIndex +
                // RowCount - 1, so RowIndex 5 with RowCount 3 fills rows 5, 6 and 7.
                grid.RowsAdded += (s, ra) =>
                {
                    for (int i = ra.RowIndex; i < ra.RowIndex + ra.RowCount; i++)
                    {
                        // The bounds check guards against an index past the current row count, and
                        // the placeholder new row is left without a label.
                        if (i >= 0 && i < grid.Rows.Count && !grid.Rows[i].IsNewRow)
                            grid.Rows[i].Cells["magaza_sil"].Value = "Sil";
                    }
                };

                // Satırlar çoktan eklenmiş olabilir; aynı iş bir kez daha elle yapılır.
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (!row.IsNewRow) row.Cells["magaza_sil"].Value = "Sil";
                }
            }

            // The lock keeps the check and the add as one step, so two calls for the same grid
            // cannot both pass the Contains test.
            lock (_kurulanlar)
            {
                // Returning here keeps a second CellContentClick subscription from being added;
                // with two subscriptions, one click would open two confirmation dialogs.
                if (_kurulanlar.Contains(grid)) return;   // yeniden yükle/sekme geçişi
                _kurulanlar.Add(grid);
                // Removing the grid on Disposed stops the static set from holding disposed grids;
                // a new grid instance is wired again when it is passed in.
                grid.Disposed += (s, a) =>
                {
                    lock (_kurulanlar) { _kurulanlar.Remove(grid); }
                };
            }

            // The handler is an async lambda with no caller to receive its exceptions. The
            // try/catch turns any exception from the deletion flow into an error message box
            // instead of letting it escape the event.
            grid.CellContentClick += async (s, e) =>
            {
                try { await SilTiklandiAsync(grid, e, platform, adiKolon, idKolon); }
                catch (Exception ex)
                {
                    MessageBox.Show("Silme sırasında beklenmeyen hata: " + ex.Message,
                        "Mağaza Sil", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
        }

        // ------------------------------------------------------------------
        // ONAY EKRANI — 10 sn geri sayımlı, bilerek ağır-sert metinle
        // ------------------------------------------------------------------
        private static bool SilOnayiAl(string adi, string platform)
        {
            // Shows a modal dialog and returns true only when it closes through the delete button.
            // That button stays disabled until the ten-second countdown has reached zero and the
            // checkbox is ticked. Closing the dialog with Vazgeç, Esc or the window's close box
            // returns false.
            using (Form f = new Form())
            {
                f.Text = "Mağaza Sil - " + platform;
                f.Size = new Size(600, 470);
                f.StartPosition = FormStartPosition.CenterScreen;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.BackColor = Color.White;

                var serit = new Panel
                {
                    Dock = DockStyle.Top, Height = 6, BackColor = Color.Firebrick
                };
                f.Controls.Add(serit);

                var baslik = new Label
                {
                    Text = "⚠  GERİ ALINAMAZ İŞLEM",
                    Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                    ForeColor = Color.Firebrick,
                    Location = new Point(20, 20),
                    AutoSize = true
                };
                f.Controls.Add(baslik);

                var mesaj = new Label
                {
                    Text = "\"" + adi + "\" mağazasını silmek üzeresiniz.",
                    Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                    Location = new Point(22, 58),
                    AutoSize = true
                };
                f.Controls.Add(mesaj);

                var aciklama = new Label
                {
                    Text =
                        "•  Bu bilgisayardaki mağazaya ait TÜM ayarlar silinir: kâr oranları, kara liste,\n" +
                        "    kategori / özellik / varyant eşleştirmeleri, kod değiştirme, kritik stok,\n" +
                        "    kargo seçimi, tedarikçi atamaları...\n\n" +
                        "•  Silinen ayarların YEDEĞİ YOKTUR — bu işlem geri alınamaz.\n\n" +
                        "•  Mağazayı ileride YENİDEN EKLERSENİZ:\n" +
                        "    – Kalan abonelik süreniz GERİ GELMEZ.\n" +
                        "    – Yeni deneme süresi TANINMAZ.\n" +
                        "    Kullanabilmek için abonelik satın almanız gerekir.\n\n" +
                        "•  Ürünleriniz, ürün bazlı eşleştirme kararlarınız ve sipariş geçmişiniz silinmez.",
                    Font = new Font("Segoe UI", 9.5F),
                    Location = new Point(22, 90),
                    Size = new Size(545, 215)
                };
                f.Controls.Add(aciklama);

                // The three controls are declared before they are created so the durumuUygula
                // lambda below can refer to them.
                CheckBox chkOkudum; Button btnVazgec; Button btnSil;
                chkOkudum = new CheckBox
                {
                    Text = "Yukarıdakileri okudum; sonuçlarını kabul ediyorum.",
                    Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                    Location = new Point(24, 315),
                    AutoSize = true
                };
                f.Controls.Add(chkOkudum);

                btnVazgec = new Button
                {
                    Text = "Vazgeç", DialogResult = DialogResult.Cancel,
                    Location = new Point(330, 360), Size = new Size(110, 34)
                };
                f.Controls.Add(btnVazgec);
                // Setting CancelButton makes Esc close the dialog with DialogResult.Cancel.
                f.CancelButton = btnVazgec;

                // The button starts disabled, and its label matches the starting value of kalan
                // (10).
                btnSil = new Button
                {
                    Text = "Mağazayı Sil (10)", Enabled = false,
                    BackColor = Color.Firebrick, ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Location = new Point(450, 360), Size = new Size(122, 34)
                };
                f.Controls.Add(btnSil);

                // kalan is the number of seconds left; the Tick handler and durumuUygula share it
                // through the closure.
                int kalan = 10;
                // This is the Windows Forms timer, so Tick runs on the UI thread and can change
                // the button directly.
                var sayac = new Timer { Interval = 1000 };
                // The one place that applies the enable rule. Both the timer and the checkbox call
                // it, so the order of the two events does not matter: ticking the box with 4
                // seconds left keeps the button disabled until the count reaches 0.
                Action durumuUygula = () =>
                {
                    btnSil.Text = kalan > 0 ? "Mağazayı Sil (" + kalan + ")" : "Mağazayı Sil";
                    btnSil.Enabled = kalan <= 0 && chkOkudum.Checked;
                };
                sayac.Tick += (s, e) =>
                {
                    // kalan is decremented before the test, so the tenth tick brings it to 0 and
                    // stops the timer. durumuUygula then drops the number from the label.
                    if (--kalan <= 0) sayac.Stop();
                    durumuUygula();
                };
                chkOkudum.CheckedChanged += (s, e) => durumuUygula();
                // btnSil has no DialogResult of its own, so the OK result is set here before the
                // form closes.
                btnSil.Click += (s, e) => { f.DialogResult = DialogResult.OK; f.Close(); };
                // Focus starts on Vazgeç, so pressing Enter or Space right away cancels. The
                // countdown starts only once the dialog is visible.
                f.Shown += (s, e) => { btnVazgec.Focus(); sayac.Start(); };
                // The timer is disposed when the form closes, whichever way it was closed.
                f.FormClosed += (s, e) => sayac.Dispose();

                // ShowDialog blocks until the dialog closes. Only the btnSil click handler sets
                // OK.
                return f.ShowDialog() == DialogResult.OK;
            }
        }

        // ------------------------------------------------------------------
        // SİL AKIŞI — önce YEREL, sonra MERKEZ. Yerel temizlikte hata olursa
        // mağaza merkezde taşınmaz; kullanıcı formları kapatıp yeniden dener.
        // ------------------------------------------------------------------
        private static async System.Threading.Tasks.Task SilTiklandiAsync(
            DataGridView grid, DataGridViewCellEventArgs e,
            string platform, string adiKolon, string idKolon)
        {
            // The handler sees every content click in the grid. Clicks on column headers (RowIndex
            // -1), on row headers (ColumnIndex -1) and on any other column are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (grid.Columns[e.ColumnIndex].Name != "magaza_sil") return;

            var satir = grid.Rows[e.RowIndex];
            // Missing cell values become empty strings through the null-conditional chain, and
            // surrounding spaces are trimmed.
            string adi = satir.Cells[adiKolon]?.Value?.ToString()?.Trim() ?? "";
            string id = satir.Cells[idKolon]?.Value?.ToString()?.Trim() ?? "";
            // A row with neither a name nor an id is treated as the empty new row, and nothing
            // happens.
            if (adi == "" && id == "") return;          // boş (yeni) satır
            if (adi == "") adi = id;
            // Each value stands in for the other when it is missing. For example, name "Shop" with
            // id "-" gives id "Shop", so the id and name checks later in YerelTemizle both look
            // for "Shop".
            if (id == "" || id == "-") id = adi;        // id bilinmiyorsa ad kimliktir

            // Nothing has been changed yet, so cancelling here leaves the grid and the databases
            // as they were.
            if (!SilOnayiAl(adi, platform)) return;

            // Disabling the grid blocks a second click while the deletion runs; the finally block
            // enables it again.
            grid.Enabled = false;
            satir.Cells["magaza_sil"].Value = "Siliniyor...";
            try
            {
                // --- 1) ÖNCE YEREL TEMİZLİK (arka planda) --------------------
                var sonuc = await System.Threading.Tasks.Task.Run(
                    () => YerelTemizle(platform, adi, id));
                // YerelTemizle ran on a thread-pool thread so the database scan does not freeze
                // the form. Execution then resumes on the UI thread, so the grid and message boxes
                // are used directly after the await.
                var ozet = sonuc.Item1;
                var hatalar = sonuc.Item2;

                // Any local error stops the flow before the server call, so the store is not moved
                // centrally while local rows may remain. Rows already deleted stay deleted, and a
                // retry continues with whatever is left.
                if (hatalar.Count > 0)
                {
                    var hataMesaji = new StringBuilder();
                    hataMesaji.AppendLine("Yerel ayarların bir kısmı silinemedi (dosya kilitli olabilir):");
                    hataMesaji.AppendLine();
                    // h limits the listed errors to ten, followed by "..." when more exist.
                    int h = 0;
                    foreach (string hata in hatalar)
                    {
                        hataMesaji.AppendLine("  " + hata);
                        if (++h >= 10) { hataMesaji.AppendLine("  ..."); break; }
                    }
                    hataMesaji.AppendLine();
                    hataMesaji.AppendLine("Mağaza TAŞINMADI. Çalışan koşuları/formları kapatıp tekrar deneyin.");
                    MessageBox.Show(hataMesaji.ToString(), "Mağaza Sil",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // --- 2) SONRA MERKEZDE TAŞI ----------------------------------
                var merkez = await MerkezeTasiAsync(platform, id, adi);
                // On failure the row stays in the grid. Clicking "Sil" again runs the local
                // cleanup again, which then usually finds nothing, and retries the move.
                if (!merkez.Item1)
                {
                    MessageBox.Show(
                        "Yerel ayarlar silindi ancak mağaza merkezde taşınamadı: " + merkez.Item2 +
                        "\n\n\"Sil\"e tekrar basarak taşımayı yeniden deneyebilirsiniz.",
                        "Mağaza Sil", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // --- 3) grid'den satırı kaldır -------------------------------
                if (!satir.IsNewRow && grid.Rows.Contains(satir))
                    grid.Rows.Remove(satir);

                var mesaj = new StringBuilder();
                mesaj.AppendLine("\"" + adi + "\" mağazası kullanılmayan mağazalara taşındı.");
                mesaj.AppendLine();
                // toplam adds up the per-table counts in ozet. It is zero when no table held rows
                // for this store, and a separate message is shown for that case.
                int toplam = 0;
                foreach (var kv in ozet) toplam += kv.Value;
                if (toplam == 0)
                    mesaj.AppendLine("Yerelde bu mağazaya ait kayıt bulunamadı.");
                else
                {
                    // N0 formats with the current culture's digit grouping and no decimals, so
                    // 1234 is shown as "1,234" or "1.234" depending on the culture.
                    mesaj.AppendLine("Silinen yerel kayıtlar (" + toplam.ToString("N0") + "):");
                    int n = 0;
                    foreach (var kv in ozet)
                    {
                        if (kv.Value <= 0) continue;
                        mesaj.AppendLine("  " + kv.Key + ": " + kv.Value.ToString("N0"));
                        // The listing stops after 25 tables and ends with "...", which keeps the
                        // message box from growing past the screen.
                        if (++n >= 25) { mesaj.AppendLine("  ..."); break; }
                    }
                }
                MessageBox.Show(mesaj.ToString(), "Mağaza Sil - Tamamlandı",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                // The finally block runs on every path, including the early returns. It enables
                // the grid again and restores the button label when the row is still present;
                // after a successful move the row has already been removed. Exceptions here are
                // swallowed so they cannot replace one thrown in the try block.
                try
                {
                    if (!grid.IsDisposed)
                    {
                        grid.Enabled = true;
                        if (grid.Rows.Contains(satir) && !satir.IsNewRow)
                            satir.Cells["magaza_sil"].Value = "Sil";
                    }
                }
                catch { }
            }
        }
        // ------------------------------------------------------------------
        // SUNUCU: kullanilmayan_magazalara TAŞI (magaza_tasi.php)
        // ------------------------------------------------------------------
        public static async System.Threading.Tasks.Task<Tuple<bool, string>> MerkezeTasiAsync(
            string pazaryeri, string magazaId, string magazaAdi)
        {
            // Sends pazaryeri, magaza_id and magaza as JSON with the bearer token from
            // GlobalSettings.Token, and returns (success, message). Every exception, including the
            // 30-second timeout, comes back as (false, exception message) instead of being thrown.
            try
            {
                // A new HttpClient is created for each call and disposed when the call ends.
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(30);
                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                    string json = JsonConvert.SerializeObject(new
                    {
                        pazaryeri = pazaryeri,
                        magaza_id = magazaId,
                        magaza    = magazaAdi
                    });
                    var cevap = await client.PostAsync(TasiUrl,
                        new StringContent(json, Encoding.UTF8, "application/json"));
                    // The body is parsed whatever the HTTP status is, and ok is true only when the
                    // parsed object has success equal to true. When the parsed object has no
                    // message, or parsing yields null, the message becomes "HTTP " plus the
                    // numeric status code.
                    dynamic d = JsonConvert.DeserializeObject<dynamic>(await cevap.Content.ReadAsStringAsync());
                    bool ok = d != null && d.success == true;
                    string msg = d != null && d.message != null ? d.message.ToString() : ("HTTP " + (int)cevap.StatusCode);
                    return Tuple.Create(ok, msg);
                }
            }
            catch (Exception ex)
            {
                return Tuple.Create(false, ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Bu mağazanın bilinen tüm yazımları: "[ad, id]", çıplak ad ve
        // (farklıysa) id.
        // ------------------------------------------------------------------
        public static List<string> MagazaDegerleri(string magazaAdi, string magazaId)
        {
            // Builds the same candidate list as magazaDegerleri1 in YerelTemizle. Null inputs
            // become empty strings. For example, ad "Shop" and id "42" give ["[Shop, 42]", "Shop",
            // "42"], while ad and id both "Shop" give ["[Shop, Shop]", "Shop"].
            string ad = (magazaAdi ?? "").Trim();
            string id = (magazaId ?? "").Trim();
            var liste = new List<string> { "[" + ad + ", " + id + "]", ad };
            // The comparison is ordinal, so values that differ only in letter case count as
            // different, and the id is added.
            if (!string.Equals(ad, id, StringComparison.Ordinal)) liste.Add(id);
            return liste;
        }

        /// <summary>
        /// Sütununa platform yazılan kaynaklar için (ör. kategori_eslestirme.platform)
        /// platformun bilinen TÜM yazımları.
        /// </summary>
        public static List<string> PlatformYazimlari(string platform)
        {
            // The input itself is always the first element. The switch matches three display names
            // exactly, including case, and adds their other known spellings; any other platform
            // gets a one-element list. YerelTemizle uses this list for its platform IN filter, and
            // TabloBaskaPlatformunMu uses it for the ownership test.
            var liste = new List<string>{ platform };
            switch (platform)
            {
                case "Ptt Avm":
                    liste.AddRange(new[] { "PttAVM", "Pttavm", "PTTAVM", "PttAvm", "pttavm" }); break;
                case "İdefix":
                    liste.AddRange(new[] { "Idefix", "idefix", "IDEFIX" }); break;
                case "ÇiçekSepeti":
                    liste.AddRange(new[] { "Ciceksepeti", "CicekSepeti", "ciceksepeti", "Çiçeksepeti" }); break;
            }
            return liste;
        }

        /// <summary>
        /// Decides the owning platform from the database file name or the table name, after
        /// trimming and lowercasing both with invariant rules. Checks run from top to bottom and
        /// the first match wins. For example, table "ty_kargo" in a file named "ayarlar" matches
        /// the "ty_" check. When nothing matches, null is returned and the table counts as shared.
        /// </summary>
        public static string TabloSahibiPlatform(string dbAdi, string tablo)
        {
            string db = (dbAdi ?? "").Trim().ToLowerInvariant();
            string t  = (tablo  ?? "").Trim().ToLowerInvariant();

            if (db.StartsWith("trendruum") || t.StartsWith("trr_") || t.StartsWith("trendruum_")) return "Trendruum";

            if (db.StartsWith("trendyol") || db.StartsWith("ty_")
                || t.StartsWith("ty_") || t.StartsWith("trendyol_")) return "Trendyol";
            if (db.StartsWith("hepsiburada") || db.StartsWith("hb_")
                || t.StartsWith("hb_") || t.StartsWith("hepsiburada_")) return "Hepsiburada";
            if (db.StartsWith("n11") || t.StartsWith("n11_")) return "N11";
            if (db.StartsWith("pazarama") || t.StartsWith("pazarama_")) return "Pazarama";
            if (db.StartsWith("pttavm") || t.StartsWith("pttavm_")
                || t.StartsWith("ptt_")) return "Ptt Avm";
            if (db.StartsWith("idefix") || t.StartsWith("idefix_")) return "İdefix";
            if (db.StartsWith("ciceksepeti") || t.StartsWith("ciceksepeti_")) return "ÇiçekSepeti";
            if (db.StartsWith("amazon") || t.StartsWith("amazon_")) return "Amazon";
            return null;
        }

        /// <summary>
        /// Returns true only when the table has a known owner and none of the platform's spellings
        /// equals that owner, ignoring case. Shared tables (owner null) return false, so
        /// YerelTemizle still searches them for the store.
        /// </summary>
        public static bool TabloBaskaPlatformunMu(string dbAdi, string tablo, string platform)
        {
            string sahip = TabloSahibiPlatform(dbAdi, tablo);
            if (sahip == null) return false;
            return !PlatformYazimlari(platform).Exists(
                x => string.Equals(x, sahip, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds a plain lowercase key: it removes spaces, maps Turkish letters of either case to
        /// ASCII, and lowercases everything else with invariant rules. For example, "Şık Ürün"
        /// becomes "sikurun". The ASCII form matters because YerelTemizle compares the key against
        /// LOWER(pazaryeri), and SQLite's built-in LOWER folds only ASCII letters.
        /// </summary>
        public static string PazaryeriAnahtari(string platform)
        {
            StringBuilder sb = new StringBuilder();
            string s = (platform ?? "").Trim();
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                switch (ch)
                {
                    case ' ':
                        continue;
                    case 'I':
                    case 'İ':
                    case 'ı':
                        sb.Append('i');
                        continue;
                    case 'Ç':
                    case 'ç':
                        sb.Append('c');
                        continue;
                    case 'Ş':
                    case 'ş':
                        sb.Append('s');
                        continue;
                    case 'Ğ':
                    case 'ğ':
                        sb.Append('g');
                        continue;
                    case 'Ü':
                    case 'ü':
                        sb.Append('u');
                        continue;
                    case 'Ö':
                    case 'ö':
                        sb.Append('o');
                        continue;
                    default:
                        sb.Append(char.ToLowerInvariant(ch));
                        continue;
                }
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // YEREL TEMİZLİK — uygulama klasöründeki tüm .sqlite dosyaları,
        // her tablo için: magaza / magaza_adi / magaza_id kolonlarından biri
        // bu mağazayla eşleşen satırlar silinir; tabloda platform veya
        // pazaryeri kolonu varsa yalnız bu platformun satırları.
        // Dokunulmaz tablolar, sipariş tabloları ve başka platformlara ait
        // tablolar atlanır.
        // Dönüş: Item1 tablo başına silinen satır sayısı, Item2 hatalar.
        // ------------------------------------------------------------------
        public static Tuple<Dictionary<string, int>, List<string>> YerelTemizle(
            string platform, string magazaAdi, string magazaId)
        {
            // ozet collects positive delete counts keyed by file name and table name; hatalar
            // collects one message per failed table, per failed genel_ayarlar delete and per file
            // that could not be read. Errors are recorded instead of thrown, so one locked file
            // does not stop the others.
            var ozet = new Dictionary<string, int>();
            var hatalar = new List<string>();

            string magazaDegeri2 = (magazaAdi ?? "").Trim();
            string magazaDegeri3 = (magazaId ?? "").Trim();
            // With name "Shop" and id "42", this is "[Shop, 42]".
            string magazaDegeri1 = "[" + magazaDegeri2 + ", " + magazaDegeri3 + "]";   // "[ad, id]" biçimi
            var magazaDegerleri1 = new List<string> { magazaDegeri1, magazaDegeri2 };  // "[ad, id]" veya adla kaydedilmiş
            if (!string.Equals(magazaDegeri2, magazaDegeri3, StringComparison.Ordinal))
                magazaDegerleri1.Add(magazaDegeri3);        // id ile kaydedilmiş eski kayıt
            // In SQLite LIKE only % and _ are wildcards, so the bracket is matched literally. The
            // pattern "[Shop, %" therefore also matches "[Shop, 7]".
            string ayracliDeger = "[" + magazaDegeri2 + ", %";   // SQL LIKE "[ad, %" — farklı id ile kaydedilmiş kayıtları da yakalar
            var platformYazimlari = PlatformYazimlari(platform);   // platform kolonunda aranacak yazımlar

            // The pattern search covers only the startup folder itself, not its subfolders.
            foreach (string dosya in System.IO.Directory.GetFiles(System.Windows.Forms.Application.StartupPath, "*.sqlite"))
            {
                string dbAdi = System.IO.Path.GetFileNameWithoutExtension(dosya);
                try
                {
                    // BusyTimeout makes a locked database wait up to 5000 ms before the command
                    // fails.
                    string baglanti = "Data Source=" + dosya + ";Version=3;BusyTimeout=5000";
                    using (var conn = new System.Data.SQLite.SQLiteConnection(baglanti))
                    {
                        conn.Open();

                        var tablolar = new List<string>();
                        // All table names are read, and the reader closed, before any DELETE runs
                        // on the same connection.
                        using (var cmdTablo = new System.Data.SQLite.SQLiteCommand(
                            "SELECT name FROM sqlite_master WHERE type='table'", conn))
                        using (var rdrTablo = cmdTablo.ExecuteReader())
                        while (rdrTablo.Read()) tablolar.Add(rdrTablo.GetString(0));

                        // Each table has its own try block and there is no transaction, so each
                        // DELETE is committed on its own, and a failure on one table is recorded
                        // while the loop moves on.
                        foreach (string tablo in tablolar)
                        {
                            try
                            {
                                if (_dokunulmazTablolar.Contains(tablo)) continue;     // ürün/ürün bazlı eşleştirme/katalog KORUNUR
                                // Any table whose name contains "siparis", in any letter case, is
                                // skipped.
                                if (tablo.IndexOf("siparis", StringComparison.OrdinalIgnoreCase) >= 0) continue; // sipariş geçmişi KORUNUR
                                if (tablo.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)) continue; // yerleşik sistem tablosu
                                if (TabloBaskaPlatformunMu(dbAdi, tablo, platform)) continue; // ör. Trendyol tablosunu N11 mağaza silmede silme

                                var kolonlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                using (var cmdKol = new System.Data.SQLite.SQLiteCommand(
                                    "PRAGMA table_info([" + tablo + "])", conn))
                                using (var rdrKol = cmdKol.ExecuteReader())
                                while (rdrKol.Read()) kolonlar.Add(rdrKol["name"].ToString());

                                // kosul holds the store conditions that are joined with OR.
                                // paramlar feeds both the child delete and the parent delete. The
                                // single counter pSayac keeps the @m and @p parameter names
                                // unique.
                                var kosul = new List<string>();
                                var paramlar = new Dictionary<string, object>();
                                int pSayac = 0;

                                // With name "Shop" and id "42", this produces "magaza IN
                                // (@m0,@m1,@m2) OR magaza LIKE @m3". The parameters are "[Shop,
                                // 42]", "Shop", "42" and "[Shop, %", and the next parameter name
                                // is @m4.
                                if (kolonlar.Contains("magaza"))
                                {
                                    var ph = new List<string>();
                                    foreach (string dv in magazaDegerleri1)
                                    {
                                        string p = "@m" + pSayac++;
                                        ph.Add(p);
                                        paramlar[p] = dv;
                                    }
                                    string pAyrac = "@m" + pSayac++;
                                    paramlar[pAyrac] = ayracliDeger;
                                    kosul.Add("(magaza IN (" + string.Join(",", ph) + ")" +
                                              " OR magaza LIKE " + pAyrac + ")");
                                }
                                if (kolonlar.Contains("magaza_adi"))
                                {
                                    string p = "@m" + pSayac++;
                                    paramlar[p] = magazaDegeri2;
                                    kosul.Add("magaza_adi = " + p);
                                }
                                if (kolonlar.Contains("magaza_id"))
                                {
                                    string p = "@m" + pSayac++;
                                    paramlar[p] = magazaDegeri3;
                                    kosul.Add("magaza_id = " + p);
                                }

                                // A table with none of the three store columns is left untouched.
                                if (kosul.Count == 0) continue; // mağazayla ilgisi olmayan tablo; dokunulmaz

                                // The parentheses make the platform filter added below apply to
                                // all of the OR'd store conditions.
                                string kosulSql = "(" + string.Join(" OR ", kosul) + ")";

                                // When a table has both columns, only platform is used; pazaryeri
                                // is checked only when there is no platform column.
                                if (kolonlar.Contains("platform"))
                                {
                                    var phPf = new List<string>();
                                    foreach (string pf in platformYazimlari)
                                    {
                                        string p = "@p" + pSayac++;
                                        phPf.Add(p);
                                        paramlar[p] = pf;
                                    }
                                    kosulSql += " AND platform IN (" + string.Join(",", phPf) + ")";
                                }
                                else if (kolonlar.Contains("pazaryeri"))
                                {
                                    string p = "@p" + pSayac++;
                                    paramlar[p] = PazaryeriAnahtari(platform);
                                    kosulSql += " AND LOWER(pazaryeri) = " + p;
                                }

                                Tuple<string,string> cocuk;
                                // The child delete runs only when the table has an entry in
                                // _cocukTablolar and its child table exists in the same file. It
                                // selects parent ids with the same kosulSql, so it has to run
                                // before the parent delete; afterwards the subselect would find no
                                // rows and the child rows would stay.
                                if (_cocukTablolar.TryGetValue(tablo, out cocuk) && tablolar.Contains(cocuk.Item1))
                                {
                                    // ÖNCE çocuk (bağımlı) satırlar, SONRA ana satırlar.
                                    string cocukSql = "DELETE FROM [" + cocuk.Item1 + "] WHERE " + cocuk.Item2
                                        + " IN (SELECT id FROM [" + tablo + "] WHERE " + kosulSql + ")";
                                    using (var cmdCocuk = new System.Data.SQLite.SQLiteCommand(cocukSql, conn))
                                    {
                                        // Every parameter is added, because the child SQL embeds
                                        // the same kosulSql placeholders.
                                        foreach (var kv in paramlar) cmdCocuk.Parameters.AddWithValue(kv.Key, kv.Value);
                                        int n0 = cmdCocuk.ExecuteNonQuery();
                                        if (n0 > 0) ozet[dbAdi + "." + cocuk.Item1] = n0;
                                    }
                                }

                                string sql = "DELETE FROM [" + tablo + "] WHERE " + kosulSql;

                                using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
                                {
                                    foreach (var kv in paramlar) cmd.Parameters.AddWithValue(kv.Key, kv.Value);
                                    int n = cmd.ExecuteNonQuery();
                                    // Only positive counts are stored. The key is the file name
                                    // joined to the table name with a dot, which keeps tables with
                                    // the same name in different files apart.
                                    if (n > 0) ozet[dbAdi + "." + tablo] = n;
                                }
                            }
                            catch (Exception exTablo)
                            {
                                // The failure is recorded with the file and table name, and the
                                // loop goes on to the next table.
                                hatalar.Add(dbAdi + "." + tablo + ": " + exTablo.Message);
                            }
                        }

                        // Amazon: genel_ayarlar'da bu mağaza id'sini içeren anahtarlar da silinir.
                        if (string.Equals(platform, "Amazon", StringComparison.OrdinalIgnoreCase)
                            && tablolar.Contains("genel_ayarlar") && !string.IsNullOrWhiteSpace(magazaId))
                        try
                        {
                            // The if above controls this whole try/catch, so it runs only for that
                            // platform (ignoring case), when genel_ayarlar exists and the raw id
                            // is not blank. The key is matched with the id between "::" separators
                            // or at the end: for id "42", "kar::42::oran" and "kar::42" both
                            // match.
                            using (var cmdAyar = new System.Data.SQLite.SQLiteCommand(
                                "DELETE FROM genel_ayarlar WHERE anahtar LIKE @a OR anahtar LIKE @b", conn))
                            {
                                cmdAyar.Parameters.AddWithValue("@a", "%::" + magazaDegeri3 + "::%");
                                cmdAyar.Parameters.AddWithValue("@b", "%::" + magazaDegeri3);
                                int n = cmdAyar.ExecuteNonQuery();
                                if (n > 0) ozet[dbAdi + ".genel_ayarlar"] = n;
                            }
                        }
                        catch (Exception exAyar)
                        {
                            hatalar.Add(dbAdi + ".genel_ayarlar: " + exAyar.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors from opening the file or listing its tables end up here, and
                    // processing moves on to the next file.
                    hatalar.Add(dbAdi + ": " + ex.Message);
                }
            }

            // When the folder has no .sqlite files, both collections come back empty, and the
            // caller reports that no local records were found.
            return Tuple.Create(ozet, hatalar);
        }
    }
}
