/*
 * Moves one store's local settings from one installation to another through a central HTTP
 * endpoint. On the sending side, a button column on a store grid confirms the move and scans every
 * `.sqlite` file in the application folder for rows that belong to the store. It writes those rows
 * as JSON lines, gzips them into roughly 12 MB chunks, uploads them and shows the transfer code.
 * On the receiving side, `DevralForm` looks up the code, and `DevirKurAsync` downloads and replays
 * the records into the local databases inside per-database transactions, remapping parent ids.
 * `KaynakYoklamasiAsync` later wipes the sender's local copy once the server reports the transfer
 * as completed. Every server call is a JSON POST through `DevirCagriAsync`, whose "action" field
 * selects the operation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Mağaza Devir Sistemi — mağaza kart ekranlarındaki "Taşı" düğmesi.
    ///
    /// DEVREDEN (kaynak) tarafı: seçili mağazanın TÜM yerel ayarları (ürünler,
    /// eşleştirmeler, kâr oranları, kara liste, kod ayarları...) bir paket olarak
    /// merkeze yüklenir; alan kişiye bir DEVİR KODU verilir. Devir tamamlanınca
    /// (KaynakYoklamasiAsync) BU bilgisayardaki mağaza verileri temizlenir.
    ///
    /// DEVRALAN (hedef) tarafı: "Ayarlarıyla Mağaza Devral" ekranı — devir kodu
    /// sorgulanır, paket parça parça indirilip yerel SQLite'lara kurulur ve mağaza
    /// üyeliğe alınır.
    /// </summary>
    public static class MagazaDevirServisi
    {
        /// <summary>
        /// Single endpoint for every transfer operation; the request body's "action" value
        /// (olustur, parca_yukle, paket_tamam, bilgi, parca_indir, tamamla, iptal, bekleyenler,
        /// tamamlananlar, temizlik_ok) decides what the server does.
        /// </summary>
        private const string DevirUrl =
            "https://merkez.example/opencart_pazaryeri_entegrasyonu/magaza_devir.php";

        /// <summary>Merkeze yüklenen parça hedef boyutu (sıkıştırmadan önce).</summary>
        private const int ParcaHedefBayt = 12 * 1024 * 1024;

        /// <summary>
        /// Grids that already have the click handler attached, tracked by reference so repeated
        /// `TasiKolonuKur` calls do not stack handlers. Entries are removed when the grid is
        /// disposed so the set does not keep dead grids alive; access is locked because the set is
        /// static.
        /// </summary>
        private static readonly HashSet<DataGridView> _kurulanlar = new HashSet<DataGridView>();

        /// <summary>
        /// Tables that are never packaged, whatever columns they have. The comparison ignores case,
        /// so a table named in any casing is skipped on export.
        /// </summary>
        private static readonly HashSet<string> _paketDisi = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "kategori_listesi", "kategori_cek_kontrol", "trendyol_batch_requests", "trendyol_batch_items", "katalog_eslesme"
        };

        /// <summary>
        /// Child tables are skipped in the main export scan. They are exported only through their
        /// parent family, filtered by exported parent ids, and on install their `eslestirme_id` is
        /// remapped to the new parent id before insertion.
        /// </summary>
        private static readonly HashSet<string> _cocukTablolarSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "kategori_eslestirme_detay", "trendyol_urun_eslestirme_detay", "trendyol_urun_varyant_eslestirme",
            "urun_bazli_kategori_eslestirme_detay"
        };

        /// <summary>
        /// Lookup tables keyed by the listed columns. On export they are filtered by platform, or
        /// taken whole if there is no platform column. On install a row is skipped when the target
        /// already has a row with equal values in all key columns, e.g. same platform and same
        /// carrier name.
        /// </summary>
        private static readonly Dictionary<string, string[]> _sozlukTablolar = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "kargo_firmalari", new[] { "platform", "kargo_adi" } }
        };

        /// <summary>
        /// Parent/child families exported and installed together. The parent's id is carried
        /// separately as "pid", and each child's `FkKolon` value is rewritten from the old parent
        /// id to the id the target database assigns. Parent tables are matched by name against this
        /// list, both when exporting and when wiping before install.
        /// </summary>
        private static readonly List<AileTanim> _aileler = new List<AileTanim>
        {
            new AileTanim
            {
                Parent = "kategori_eslestirme",
                Cocuklar = new[] { "kategori_eslestirme_detay" },
                FkKolon = "eslestirme_id",
                TedarikciBazli = false
            },
            new AileTanim
            {
                Parent = "trendyol_urun_eslestirme",
                Cocuklar = new[] { "trendyol_urun_eslestirme_detay", "trendyol_urun_varyant_eslestirme" },
                FkKolon = "eslestirme_id",
                TedarikciBazli = true
            },
            new AileTanim
            {
                Parent = "urun_bazli_kategori_eslestirme",
                Cocuklar = new[] { "urun_bazli_kategori_eslestirme_detay" },
                FkKolon = "eslestirme_id",
                TedarikciBazli = true
            }
        };

        /// <summary>
        /// One family description: the parent table, its child tables, the child column that holds
        /// the parent id, and whether the parent rows are chosen by supplier list instead of by
        /// store columns.
        /// </summary>
        private sealed class AileTanim
        {
            public string Parent;
            /// <summary>
            /// Child tables are exported in this order after the parent rows, and on install they
            /// are deleted before the parent when the parent is wiped.
            /// </summary>
            public string[] Cocuklar;
            /// <summary>
            /// Column in each child table that stores the parent's id; both the export batch query
            /// and the install-time delete filter on it.
            /// </summary>
            public string FkKolon;
            /// <summary>
            /// When true, the parent is selected with `tedarikci IN (...)`, optionally narrowed by
            /// platform, and the table is skipped outright if the store has no suppliers.
            /// </summary>
            public bool TedarikciBazli;
        }

        /// <summary>
        /// Outcome of packaging. `Basarili` stays false with `Mesaj` filled on any failure.
        /// `DevirToken` is set as soon as the server creates the transfer, so it is present even
        /// when a later step fails.
        /// </summary>
        private sealed class PaketSonuc
        {
            public bool Basarili;
            public int ToplamSatir;
            public int ParcaSayisi;
            public string Mesaj = "";
            public string DevirToken = "";
            /// <summary>
            /// Row counts keyed "db.table", for example "opencartdb.urun_tablosu" → 1200. The
            /// dictionary is copied into the "ozet" object of the sealing call.
            /// </summary>
            public Dictionary<string, int> Ozet = new Dictionary<string, int>();
        }

        // ============================================================
        // DEVREDEN (kaynak) TARAFI — mağaza kartındaki "Taşı" düğmesi
        // ============================================================

        /// <summary>
        /// Mağaza kart ızgarasına "Ayarlarıyla Taşı" düğme kolonu ekler; bekleyen devirleri
        /// merkezden okuyup düğme metnini günceller.
        /// </summary>
        public static void TasiKolonuKur(DataGridView grid, string platform, string adiKolon, string idKolon)
        {
            // A null grid is ignored, so callers may pass a grid that is not yet created.
            if (grid == null) return;
            // Pending transfers for this grid, keyed by "name\nid" with (token, status) values.
            // The background load, the button-text writer and the click handler all share this
            // dictionary, and it is touched from a worker thread and the UI thread, hence every
            // access is locked.
            var bekleyenler = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);
            // Column creation, row hooks and the remote status load happen only when the column is
            // missing, so calling this twice on the same grid does not add a second column or
            // reload.
            if (!grid.Columns.Contains("magaza_tasi"))
            {
                // `UseColumnTextForButtonValue` is false so each cell can show its own text
                // (default, "Paketleniyor..." or "Devir Bekliyor") instead of one shared column
                // text.
                var col = new DataGridViewButtonColumn
                {
                    Name = "magaza_tasi",
                    HeaderText = "",
                    Text = "Ayarlarıyla Taşı",
                    UseColumnTextForButtonValue = false,
                    Width = 110,
                    SortMode = DataGridViewColumnSortMode.NotSortable
                };
                grid.Columns.Add(col);

                // Sets one row's button text from its store key. The key uses the same fallback as
                // the click handler and the server list: an empty name takes the id, and an empty
                // or "-" id takes the name. Example: name "Shop", id "-" → key "Shop\nShop".
                // Status "paket_bekliyor" shows packaging; any other found status shows waiting.
                Action<DataGridViewRow> dugmeYaz = r =>
                {
                    // The grid's blank new-row placeholder holds no store and gets no text.
                    if (r.IsNewRow) return;
                    string ad = r.Cells[adiKolon]?.Value?.ToString()?.Trim() ?? "";
                    string id = r.Cells[idKolon]?.Value?.ToString()?.Trim() ?? "";
                    if (ad == "") ad = id;
                    if (id == "" || id == "-") id = ad;
                    Tuple<string, string> bek;
                    // The lock is needed because the background task may be filling the dictionary
                    // at the same moment.
                    lock (bekleyenler) { bekleyenler.TryGetValue(ad + "\n" + id, out bek); }
                    if (bek == null) r.Cells["magaza_tasi"].Value = "Ayarlarıyla Taşı";
                    else if (bek.Item2 == "paket_bekliyor") r.Cells["magaza_tasi"].Value = "Paketleniyor...";
                    else r.Cells["magaza_tasi"].Value = "Devir Bekliyor";
                };
                // Rows added after setup, such as on a rebind, get their text as they arrive; the
                // bounds check skips indexes that are not valid rows.
                grid.RowsAdded += (s, ra) =>
                {
                    for (int i = ra.RowIndex; i < ra.RowIndex + ra.RowCount; i++)
                    {
                        if (i >= 0 && i < grid.Rows.Count) dugmeYaz(grid.Rows[i]);
                    }
                };
                // Rows already present when the column is created.
                foreach (DataGridViewRow r in grid.Rows) dugmeYaz(r);
                // Önceden taşınmış mağazaları (program yeniden açıldığında) sunucudan isimle
                // okutup "Devir Bekliyor" olarak işaretle.
                Task.Run(async () =>
                {
                    try
                    {
                        // Asks the server for this account's open transfers. Any failure,
                        // including an exception, leaves every button at its default text because
                        // the catch below swallows it.
                        var cevap = await DevirCagriAsync(new JObject { ["action"] = "bekleyenler" });
                        if (cevap == null || cevap.Value<bool?>("success") != true) return;
                        var devirler = cevap["devirler"] as JArray;
                        if (devirler == null) return;
                        lock (bekleyenler)
                        {
                            foreach (var d in devirler)
                            {
                                // Only transfers of this grid's platform are applied, compared
                                // without regard to case.
                                if (!string.Equals(d["pazaryeri"]?.ToString(), platform, StringComparison.OrdinalIgnoreCase)) continue;
                                string ad = d["magaza_adi"]?.ToString()?.Trim() ?? "";
                                string id = d["magaza_id"]?.ToString()?.Trim() ?? "";
                                if (ad == "") ad = id;
                                if (id == "" || id == "-") id = ad;
                                // A missing status defaults to "bekliyor", which the button shows
                                // as waiting rather than packaging.
                                bekleyenler[ad + "\n" + id] = Tuple.Create(d["devir_token"]?.ToString() ?? "",
                                                                          d["durum"]?.ToString() ?? "bekliyor");
                            }
                        }
                        // Cell updates must run on the grid's thread, so they go through
                        // `BeginInvoke`. If the handle is not created yet the refresh is skipped,
                        // and rows only update when they are added or clicked.
                        if (grid.IsHandleCreated && !grid.IsDisposed)
                            grid.BeginInvoke((MethodInvoker)delegate
                            {
                                foreach (DataGridViewRow r2 in grid.Rows) dugmeYaz(r2);
                            });
                    }
                    catch { }
                });
            }

            // Olay çift kurulmasın diye ızgara başına bir kez bağlan — ve temizle.
            lock (_kurulanlar)
            {
                // Existing registration means the click handler is already attached; returning
                // here keeps one handler per grid.
                if (_kurulanlar.Contains(grid)) return;
                _kurulanlar.Add(grid);
                grid.Disposed += (s, e) => { lock (_kurulanlar) { _kurulanlar.Remove(grid); } };
            }
            // The handler is `async void`, so exceptions are caught here and shown in a message
            // box instead of reaching the message loop.
            grid.CellContentClick += async (s, e) =>
            {
                try
                {
                    await TasiTiklandiAsync(grid, e, platform, adiKolon, idKolon, bekleyenler);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Devir sırasında beklenmeyen hata: " + ex.Message, "Mağaza Devri",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
        }

        /// <summary>
        /// Uyarıyı okutmaya zorlayan onay penceresi: onay düğmesi geri sayım bitip "okudum"
        /// kutusu işaretlenene kadar kapalı kalır. "Vazgeç" DialogResult.Cancel ile çıkar.
        /// </summary>
        internal static bool OkutanOnay(string pencereBaslik, string ustBaslik, string altBaslik, string govde,
                                        string kutuMetni, string dugmeMetni, int sayimSaniye, Color vurgu)
        {
            // The form and its controls are disposed when the dialog closes, because of the using
            // block.
            using (var f = new Form())
            {
                f.Text = pencereBaslik;
                f.Size = new Size(640, 520);
                f.StartPosition = FormStartPosition.CenterScreen;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.BackColor = Color.White;

                // Thin accent strip docked at the top in the caller's warning colour.
                f.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 6, BackColor = vurgu });
                f.Controls.Add(new Label
                {
                    Text = ustBaslik, Font = new Font("Segoe UI", 13, FontStyle.Bold),
                    ForeColor = vurgu, Location = new Point(20, 20), AutoSize = true
                });
                f.Controls.Add(new Label
                {
                    Text = altBaslik, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                    Location = new Point(22, 58), AutoSize = true
                });
                // The body label has a fixed size so long text wraps inside 585×270 instead of
                // growing the form.
                f.Controls.Add(new Label
                {
                    Text = govde, Font = new Font("Segoe UI", 9.5f),
                    Location = new Point(22, 92), Size = new Size(585, 270)
                });
                var chkOkudum = new CheckBox
                {
                    Text = kutuMetni, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    Location = new Point(24, 368), AutoSize = true
                };
                f.Controls.Add(chkOkudum);
                var btnVazgec = new Button
                {
                    Text = "Vazgeç", DialogResult = DialogResult.Cancel,
                    Location = new Point(340, 410), Size = new Size(110, 34)
                };
                f.Controls.Add(btnVazgec);
                // `CancelButton` makes Esc behave like "Vazgeç" and return Cancel.
                f.CancelButton = btnVazgec;
                // The confirm button starts disabled and shows the remaining seconds, e.g.
                // "Paketle ve Taşı (10)".
                var btnOnay = new Button
                {
                    Text = dugmeMetni + " (" + sayimSaniye + ")", Enabled = false,
                    BackColor = vurgu, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                    Location = new Point(460, 410), Size = new Size(150, 34)
                };
                f.Controls.Add(btnOnay);

                // Seconds left; decremented once per timer tick on the UI thread.
                int kalan = sayimSaniye;
                var sayac = new Timer { Interval = 1000 };
                // Single place that decides the confirm button's state. It is enabled only when
                // the countdown has reached zero and the box is ticked, and unticking later
                // disables it again. With `sayimSaniye` 0 the count is already done, so ticking
                // the box enables the button at once.
                Action durumuUygula = () =>
                {
                    btnOnay.Text = kalan > 0 ? dugmeMetni + " (" + kalan + ")" : dugmeMetni;
                    btnOnay.Enabled = kalan <= 0 && chkOkudum.Checked;
                };
                // Decrement happens before the test. Starting at 10, the tenth tick makes `kalan`
                // 0, stops the timer and enables the button if the box is ticked.
                sayac.Tick += (s, e2) => { if (--kalan <= 0) sayac.Stop(); durumuUygula(); };
                chkOkudum.CheckedChanged += (s, e2) => durumuUygula();
                // The confirm button has no `DialogResult` of its own, so OK is set explicitly
                // before closing.
                btnOnay.Click += (s, e2) => { f.DialogResult = DialogResult.OK; f.Close(); };
                // Focus starts on the cancel button, and the countdown begins only once the form
                // is visible.
                f.Shown += (s, e2) => { btnVazgec.Focus(); sayac.Start(); };
                // The timer is disposed on close so it cannot tick against a disposed form.
                f.FormClosed += (s, e2) => sayac.Dispose();
                // Closing with the title-bar X or Esc yields Cancel, so only the enabled confirm
                // button produces true.
                return f.ShowDialog() == DialogResult.OK;
            }
        }

        // "Taşı" tıklandığında devreden tarafı akışı: uyar, paketle, yükle, devir kodunu göster.
        private static async Task TasiTiklandiAsync(DataGridView grid, DataGridViewCellEventArgs e, string platform,
            string adiKolon, string idKolon, Dictionary<string, Tuple<string, string>> bekleyenler)
        {
            // Header clicks report a negative row or column index and are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            // Clicks on any other column's content fall through without action.
            if (grid.Columns[e.ColumnIndex].Name != "magaza_tasi") return;
            var satir = grid.Rows[e.RowIndex];
            string adi = satir.Cells[adiKolon]?.Value?.ToString()?.Trim() ?? "";
            string id = satir.Cells[idKolon]?.Value?.ToString()?.Trim() ?? "";
            // A row with neither name nor id has no store key; the same fallback as the button
            // writer is then applied so the key matches the pending dictionary.
            if (adi == "" && id == "") return;
            if (adi == "") adi = id;
            if (id == "" || id == "-") id = adi;

            string anahtar = adi + "\n" + id;
            Tuple<string, string> bekleyen;
            lock (bekleyenler) { bekleyenler.TryGetValue(anahtar, out bekleyen); }

            // When a transfer is already pending, the dialog only offers copy or cancel and never
            // starts a second package for the same store.
            if (bekleyen != null)
            {
                string token = bekleyen.Item1;
                DialogResult secim;
                // An unfinished package has a code the receiver cannot use yet.
                if (bekleyen.Item2 == "paket_bekliyor")
                {
                    secim = MessageBox.Show(
                        "\"" + adi + "\" için YARIM KALMIŞ bir devir paketi var\n" +
                        "(paketleme sürüyor ya da program kapanınca yarıda kalmış).\n\n" +
                        "Bu kod alıcıya HENÜZ VERİLEMEZ - alıcı tarafta \"geçersiz kod\" hatası verir.\n\n" +
                        "HAYIR = yarım devri İPTAL ET (temizlenir; sonra \"Ayarlarıyla Taşı\" ile yeniden başlatırsınız)\n" +
                        "İPTAL = dokunma (paketleme başka pencerede sürüyorsa bitmesini bekleyin)",
                        "Paketleme Yarım - " + adi, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation,
                        MessageBoxDefaultButton.Button3);
                    // Yes is turned into Cancel so the incomplete code is never copied.
                    if (secim == DialogResult.Yes) secim = DialogResult.Cancel;
                }
                else
                {
                    secim = MessageBox.Show(
                        "\"" + adi + "\" için bekleyen bir devir var (paket hazır, alıcı bekleniyor).\n\n" +
                        "Devir kodu: " + token + "\n\n" +
                        "EVET  = kodu panoya kopyala (alıcıya yeniden iletmek için)\n" +
                        "HAYIR = devri İPTAL ET (paket silinir, mağaza sizde kalır)\n" +
                        "İPTAL = hiçbir şey yapma",
                        "Bekleyen Devir - " + adi, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Asterisk,
                        MessageBoxDefaultButton.Button3);
                }

                if (secim == DialogResult.Yes)
                {
                    // Clipboard access can fail when another process holds it; the failure is
                    // ignored.
                    try { Clipboard.SetText(token ?? ""); } catch { }
                }
                else if (secim == DialogResult.No)
                {
                    // Cancellation on the server decides the outcome. Only a successful reply
                    // removes the local pending entry and restores the default text; otherwise the
                    // server message is shown and the entry stays.
                    var cevap = await DevirCagriAsync(new JObject { ["action"] = "iptal", ["devir_token"] = token });
                    if (cevap?["success"]?.Value<bool>() == true)
                    {
                        lock (bekleyenler) { bekleyenler.Remove(anahtar); }
                        // The row may have been removed from the grid while the call was awaited,
                        // so it is checked before writing.
                        if (grid.Rows.Contains(satir)) satir.Cells["magaza_tasi"].Value = "Ayarlarıyla Taşı";
                        MessageBox.Show("Devir iptal edildi; mağaza sizde kalıyor.", "Mağaza Devri",
                            MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                    else
                    {
                        MessageBox.Show("İptal edilemedi: " + (cevap?["message"]?.ToString() ?? "?"), "Mağaza Devri",
                            MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }
                // The pending-transfer branch ends here whatever was chosen.
                return;
            }

            // A 10-second forced-read confirmation. Declining returns before anything is packaged
            // or changed.
            if (!OkutanOnay("Mağazayı Ayarlarıyla Taşı - " + platform,
                    "⚠  MAĞAZA DEVRİ — DİKKATLİ OKUYUN",
                    "\"" + adi + "\" mağazasını ayarlarıyla devretmek üzeresiniz.",
                    "•  Mağazanın TÜM yerel verisi ve ayarları (ürünler, eşleştirmeler, kâr oranları,\n" +
                    "    kara liste, kod ayarları...) paketlenip merkeze yüklenecek; size bir DEVİR KODU verilecek.\n\n" +
                    "•  Alıcı kodu Mağaza Ekle ekranındaki \"Ayarlarıyla Mağaza Devral\" düğmesine girecek.\n\n" +
                    "•  Devir TAMAMLANDIĞINDA: mağaza üyeliğinizden çıkacak ve bu bilgisayardaki\n" +
                    "    mağazaya ait TÜM ayarlar SİLİNECEK. Bu silme geri alınamaz; mağazayı geri\n" +
                    "    almak ancak devralan kişinin size YENİDEN devretmesiyle mümkündür.\n\n" +
                    "•  Güvence: paket merkezde 30 gün yedek olarak saklanır — yine de önemli\n" +
                    "    ayarlarınız için kendi yedeğinizi almanız önerilir.\n\n" +
                    "•  Devir tamamlanana kadar her şey sizde çalışmaya devam eder; bekleyen devri\n" +
                    "    istediğiniz an iptal edebilirsiniz. Paketleme birkaç dakika sürebilir.",
                    "Okudum; yedeğimi aldım ve riskleri kabul ediyorum.",
                    "Paketle ve Taşı", 10, Color.Firebrick))
                return;

            // The whole grid is disabled during packaging so no other row can start a transfer at
            // the same time; the finally block re-enables it.
            grid.Enabled = false;
            satir.Cells["magaza_tasi"].Value = "Paketleniyor...";
            try
            {
                // Progress callback invoked from the packaging thread. It marshals to the UI
                // thread and writes the text into this row's button cell, and it swallows errors,
                // for example from a disposed grid.
                Action<string> ilerleme = m =>
                {
                    try
                    {
                        if (grid.IsHandleCreated)
                            grid.BeginInvoke((MethodInvoker)delegate
                            {
                                if (grid.Rows.Contains(satir)) satir.Cells["magaza_tasi"].Value = m;
                            });
                    }
                    catch { }
                };
                // Packaging runs on the thread pool so the UI stays responsive; `Task.Run` unwraps
                // the async lambda's inner task. The database connections it uses are read-only,
                // so no local data changes here.
                var sonuc = await Task.Run(() => PaketleVeYukleAsync(platform, adi, id, ilerleme));
                // On a scan or upload error `PaketleVeYukleAsync` has already asked the server to
                // cancel the transfer; the user is told the store keeps working.
                if (!sonuc.Basarili)
                {
                    MessageBox.Show("Devir paketi oluşturulamadı: " + sonuc.Mesaj +
                        "\n\nHiçbir şey silinmedi; mağazanız aynen çalışmaya devam ediyor.", "Mağaza Devri",
                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
                // Recording the new token as "bekliyor" makes the next click open the pending
                // dialog with copy and cancel.
                lock (bekleyenler) { bekleyenler[anahtar] = Tuple.Create(sonuc.DevirToken, "bekliyor"); }
                TokenGoster(sonuc.DevirToken, adi, platform, sonuc.ToplamSatir, sonuc.ParcaSayisi);
            }
            finally
            {
                // The finally block runs on success and on failure. It re-enables the grid and
                // sets the button text from the dictionary: "Devir Bekliyor" after success, the
                // default text after failure. Errors from a disposed grid are ignored.
                try
                {
                    if (!grid.IsDisposed)
                    {
                        grid.Enabled = true;
                        if (grid.Rows.Contains(satir) && !satir.IsNewRow)
                        {
                            bool bekliyor;
                            lock (bekleyenler) { bekliyor = bekleyenler.ContainsKey(anahtar); }
                            satir.Cells["magaza_tasi"].Value = bekliyor ? "Devir Bekliyor" : "Ayarlarıyla Taşı";
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Creates the transfer on the server and streams the store's rows into gzipped chunks. On
        /// a scan or upload error it cancels the transfer; on success it seals the package with the
        /// chunk count and per-table summary. All rows pass through `satirYaz`, which flushes a
        /// chunk through `parcayiGonder` once the text buffer reaches `ParcaHedefBayt`.
        /// </summary>
        private static async Task<PaketSonuc> PaketleVeYukleAsync(string platform, string adi, string id, Action<string> ilerleme)
        {
            var sonuc = new PaketSonuc();
            // The server must create the transfer first; without its token nothing is scanned.
            var olustur = await DevirCagriAsync(new JObject
            {
                ["action"] = "olustur", ["pazaryeri"] = platform, ["magaza_id"] = id, ["magaza_adi"] = adi
            });
            if (olustur?["success"]?.Value<bool>() != true)
            {
                sonuc.Mesaj = olustur?["message"]?.ToString() ?? "merkeze ulaşılamadı";
                return sonuc;
            }
            // The token is used for every chunk upload, for the sealing call and for cancellation
            // after a failure.
            string devirToken = olustur["devir_token"].ToString();
            sonuc.DevirToken = devirToken;

            // Suppliers linked to this store; they drive every supplier-keyed table and are
            // written into the header line.
            var teds = TedarikcileriBul(platform, adi, id);
            // Capacity is the chunk target plus 64 KB because a flush happens only after the line
            // that crosses the target has been appended.
            var govde = new StringBuilder(ParcaHedefBayt + 64 * 1024);
            int parca = 0;
            int toplamSatir = 0;
            // The first error seen anywhere. The table and file loops test it to stop, and the
            // closures below set it.
            Exception yuklemeHatasi = null;

            // Flushes the buffer as one chunk: UTF-8 encode, clear, gzip, base64, then post with
            // "sira" set to the current chunk number. The number increases only after the server
            // accepts, so chunks are numbered 0..n-1 with no gaps. An empty buffer returns true
            // without a request, so the final flush never uploads an empty chunk.
            Func<Task<bool>> parcayiGonder = async () =>
            {
                if (govde.Length == 0) return true;
                byte[] ham = Encoding.UTF8.GetBytes(govde.ToString());
                govde.Clear();
                byte[] sikisik;
                using (var ms = new MemoryStream())
                {
                    // The gzip stream is disposed before `ToArray` so its trailer is written;
                    // `leaveOpen` keeps the memory stream readable.
                    using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
                        gz.Write(ham, 0, ham.Length);
                    sikisik = ms.ToArray();
                }
                var cevap = await DevirCagriAsync(new JObject
                {
                    ["action"] = "parca_yukle", ["devir_token"] = devirToken, ["sira"] = parca,
                    ["veri"] = Convert.ToBase64String(sikisik)
                });
                // A rejected chunk records the server message and returns false, so the calling
                // loops break.
                if (cevap?["success"]?.Value<bool>() != true)
                {
                    yuklemeHatasi = new Exception(cevap?["message"]?.ToString() ?? "parça yüklenemedi");
                    return false;
                }
                parca++;
                ilerleme("Yükleniyor " + parca);
                return true;
            };

            // Appends one record line `{"d":db,"t":table,"r":row}` plus "pid" for family parents,
            // and counts it under "db.table". It flushes when the buffer length in UTF-16
            // characters reaches 12,582,912. It returns false only when that flush fails.
            Func<string, string, JObject, long, Task<bool>> satirYaz = async (db, tablo, satirObj, pid) =>
            {
                var kayit = new JObject { ["d"] = db, ["t"] = tablo, ["r"] = satirObj };
                // The old parent id travels beside the row so the installer can map it to the
                // newly assigned id for the children.
                if (pid >= 0) kayit["pid"] = pid;
                govde.Append(kayit.ToString(Formatting.None)).Append('\n');
                toplamSatir++;
                string ozetAnahtari = db + "." + tablo;
                sonuc.Ozet.TryGetValue(ozetAnahtari, out int adet);
                sonuc.Ozet[ozetAnahtari] = adet + 1;
                // Short-circuit: under the target nothing is sent; at or over it the chunk is
                // uploaded now.
                return govde.Length < ParcaHedefBayt || await parcayiGonder();
            };

            // The header is the first line of chunk 0. The installer requires its "meta" field and
            // reads platform, name, id and supplier list from it.
            govde.Append(new JObject
            {
                ["meta"] = 1, ["platform"] = platform, ["magaza_adi"] = adi, ["magaza_id"] = id,
                ["tedarikciler"] = new JArray(teds)
            }.ToString(Formatting.None)).Append('\n');

            try
            {
                // Store-match values come from `MagazaSilmeServisi`. `likeKalip` also catches
                // values stored in the bracketed form; for name "Shop" it is "[Shop, %".
                var degerler = MagazaSilmeServisi.MagazaDegerleri(adi, id);
                string likeKalip = "[" + adi + ", %";
                var platformlar = MagazaSilmeServisi.PlatformYazimlari(platform);

                // Every `.sqlite` file beside the executable is scanned except "gorevler", each
                // opened read-only. A file that fails to open is skipped silently.
                foreach (string dosya in Directory.GetFiles(Application.StartupPath, "*.sqlite"))
                {
                    string dbAdi = Path.GetFileNameWithoutExtension(dosya);
                    if (string.Equals(dbAdi, "gorevler", StringComparison.OrdinalIgnoreCase)) continue;

                    using (var conn = new SQLiteConnection("Data Source=" + dosya + ";Version=3;BusyTimeout=5000;Read Only=True"))
                    {
                        try { conn.Open(); }
                        catch { continue; }

                        var tablolar = TabloListesi(conn);
                        foreach (string tablo in tablolar)
                        {
                            // After the first error the remaining tables of this file are not
                            // read.
                            if (yuklemeHatasi != null) break;
                            string hataBaglam = dbAdi + "." + tablo;
                            try
                            {
                                // The exclusion order is: the fixed list, child tables (exported
                                // via parents), any table whose name contains "siparis", SQLite's
                                // own tables, and tables that `MagazaSilmeServisi` assigns to
                                // another platform.
                                if (_paketDisi.Contains(tablo)) continue;
                                if (_cocukTablolarSet.Contains(tablo)) continue;
                                if (tablo.IndexOf("siparis", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                if (tablo.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)) continue;
                                if (MagazaSilmeServisi.TabloBaskaPlatformunMu(dbAdi, tablo, platform)) continue;

                                // The column set picks the filter. The first matching branch wins:
                                // a supplier-based family parent, then store columns, then a
                                // supplier or `kaynak_adi` column, then `kilitli_urunler` via
                                // products, then lookup tables. Any other table is left out.
                                var kolonlar = KolonListesi(conn, tablo);
                                var aile = _aileler.Find(a => string.Equals(a.Parent, tablo, StringComparison.OrdinalIgnoreCase));
                                string sart = null;
                                var prm = new Dictionary<string, object>();

                                if (aile != null && aile.TedarikciBazli)
                                {
                                    // With no suppliers, supplier-keyed tables contribute no rows.
                                    if (teds.Count == 0) continue;
                                    sart = KolonInSarti("tedarikci", teds, prm);
                                    if (kolonlar.Contains("platform"))
                                        sart = sart + " AND " + KolonInSarti("platform", platformlar, prm);
                                }
                                else if (kolonlar.Contains("magaza") || kolonlar.Contains("magaza_adi") || kolonlar.Contains("magaza_id"))
                                {
                                    sart = MagazaSarti(kolonlar, degerler, likeKalip, adi, id, platformlar, prm);
                                }
                                else if (kolonlar.Contains("tedarikci") || kolonlar.Contains("kaynak_adi"))
                                {
                                    if (teds.Count == 0) continue;
                                    // `tedarikci` is preferred when a table has both supplier
                                    // columns.
                                    sart = KolonInSarti(kolonlar.Contains("tedarikci") ? "tedarikci" : "kaynak_adi", teds, prm);
                                }
                                else if (string.Equals(tablo, "kilitli_urunler", StringComparison.OrdinalIgnoreCase) &&
                                         tablolar.Contains("urun_tablosu") && teds.Count > 0)
                                {
                                    // `kilitli_urunler` has neither store nor supplier columns, so
                                    // its rows are chosen by product codes whose
                                    // `urun_tablosu.kaynak_adi` is one of the store's suppliers. A
                                    // fresh parameter dictionary replaces `prm` for this query.
                                    var urunPrm = new Dictionary<string, object>();
                                    string urunSart = KolonInSarti("kaynak_adi", teds, urunPrm);
                                    sart = "urun_kodu IN (SELECT urun_kodu FROM urun_tablosu WHERE " + urunSart + ")";
                                    prm = urunPrm;
                                }
                                else if (_sozlukTablolar.ContainsKey(tablo))
                                {
                                    // A lookup table without a platform column is exported whole
                                    // ("1=1").
                                    sart = kolonlar.Contains("platform") ? KolonInSarti("platform", platformlar, prm) : "1=1";
                                }
                                else
                                {
                                    continue;
                                }
                                // A null condition means no usable filter, and the table is
                                // skipped rather than exported unfiltered.
                                if (sart == null) continue;

                                // Parent ids collected for the child export; the list stays null
                                // for tables outside a family.
                                var parentIdler = aile != null ? new List<long>() : null;
                                // Date and time columns are selected as text by `SecimListesi`;
                                // the filter values are bound as parameters.
                                using (var cmd = new SQLiteCommand("SELECT " + SecimListesi(conn, tablo) + " FROM [" + tablo + "] WHERE " + sart, conn))
                                {
                                    foreach (var p in prm) cmd.Parameters.AddWithValue(p.Key, p.Value);
                                    using (var rdr = cmd.ExecuteReader())
                                    {
                                        while (rdr.Read())
                                        {
                                            var satirObj = new JObject();
                                            long pid = -1;
                                            for (int i = 0; i < rdr.FieldCount; i++)
                                            {
                                                string kolon = rdr.GetName(i);
                                                object deger = rdr.IsDBNull(i) ? null : rdr.GetValue(i);
                                                // For family parents the id column is moved out of
                                                // the row into pid. Other tables keep their id in
                                                // the row, but the installer drops "id" when
                                                // inserting.
                                                if (aile != null && string.Equals(kolon, "id", StringComparison.OrdinalIgnoreCase) && deger != null)
                                                    pid = Convert.ToInt64(deger);
                                                else
                                                    satirObj[kolon] = DegerJson(deger);
                                            }
                                            if (aile != null && pid >= 0) parentIdler.Add(pid);
                                            // A failed flush stops reading this table;
                                            // `yuklemeHatasi` is then set, so the loops break as
                                            // well.
                                            if (!await satirYaz(dbAdi, tablo, satirObj, pid)) break;
                                        }
                                    }
                                }
                                if (yuklemeHatasi != null) break;

                                // Children are written after all their parent's rows, so at
                                // install time each child finds its parent's new id already
                                // mapped. Parent ids are inlined in batches of 500; 1,234 parents
                                // give batches of 500, 500 and 234.
                                if (aile != null && parentIdler.Count > 0)
                                {
                                    foreach (string cocuk in aile.Cocuklar)
                                    {
                                        if (!tablolar.Contains(cocuk)) continue;
                                        for (int b = 0; b < parentIdler.Count && yuklemeHatasi == null; b += 500)
                                        {
                                            string idListesi = string.Join(",", parentIdler.GetRange(b, Math.Min(500, parentIdler.Count - b)));
                                            using (var cmd = new SQLiteCommand("SELECT " + SecimListesi(conn, cocuk) + " FROM [" + cocuk +
                                                                               "] WHERE " + aile.FkKolon + " IN (" + idListesi + ")", conn))
                                            using (var rdr = cmd.ExecuteReader())
                                            {
                                                while (rdr.Read())
                                                {
                                                    var cocukObj = new JObject();
                                                    for (int i = 0; i < rdr.FieldCount; i++)
                                                    {
                                                        string kolon = rdr.GetName(i);
                                                        // The child's own id is dropped; its foreign-key
                                                        // column keeps the old parent id for the installer
                                                        // to rewrite.
                                                        if (string.Equals(kolon, "id", StringComparison.OrdinalIgnoreCase)) continue;
                                                        cocukObj[kolon] = DegerJson(rdr.IsDBNull(i) ? null : rdr.GetValue(i));
                                                    }
                                                    // `break` leaves only the reader loop; the batch
                                                    // loop stops because it tests `yuklemeHatasi`.
                                                    if (!await satirYaz(dbAdi, cocuk, cocukObj, -1)) break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception while handling a table is recorded with a
                                // "db.table" prefix and ends packaging.
                                yuklemeHatasi = new Exception(hataBaglam + ": " + ex.Message);
                            }
                        }
                    }
                    if (yuklemeHatasi != null) break;
                }
                // Sends the last partial chunk if the scan finished without error.
                if (yuklemeHatasi == null) await parcayiGonder();
            }
            catch (Exception ex)
            {
                yuklemeHatasi = ex;
            }

            // On error the server transfer is cancelled on a best-effort basis and the message is
            // returned with `Basarili` false.
            if (yuklemeHatasi != null)
            {
                try { await DevirCagriAsync(new JObject { ["action"] = "iptal", ["devir_token"] = devirToken }); }
                catch { }
                sonuc.Mesaj = yuklemeHatasi.Message;
                return sonuc;
            }

            // The summary and chunk count go with "paket_tamam". If sealing fails the message is
            // returned, but no cancel call is made here.
            var ozet = new JObject();
            foreach (var o in sonuc.Ozet) ozet[o.Key] = o.Value;
            var tamam = await DevirCagriAsync(new JObject
            {
                ["action"] = "paket_tamam", ["devir_token"] = devirToken, ["parca_sayisi"] = parca, ["ozet"] = ozet
            });
            if (tamam?["success"]?.Value<bool>() != true)
            {
                sonuc.Mesaj = tamam?["message"]?.ToString() ?? "paket mühürlenemedi";
                return sonuc;
            }
            // Only here does the result report success along with the totals shown to the user.
            sonuc.Basarili = true;
            sonuc.ToplamSatir = toplamSatir;
            sonuc.ParcaSayisi = parca;
            return sonuc;
        }

        /// <summary>
        /// Reads distinct suppliers for this store from `magaza_tedarikci_secimi` in `opencartdb`,
        /// opened read-only, using the same store filter as the export. Values are trimmed, and
        /// empty values and exact duplicates are dropped. A missing file, a missing table (empty
        /// column set) or any error gives an empty list.
        /// </summary>
        private static List<string> TedarikcileriBul(string platform, string adi, string id)
        {
            var liste = new List<string>();
            string yol = Path.Combine(Application.StartupPath, "opencartdb.sqlite");
            if (!File.Exists(yol)) return liste;
            try
            {
                using (var conn = new SQLiteConnection("Data Source=" + yol + ";Version=3;BusyTimeout=5000;Read Only=True"))
                {
                    conn.Open();
                    var prm = new Dictionary<string, object>();
                    var kolonlar = KolonListesi(conn, "magaza_tedarikci_secimi");
                    if (kolonlar.Count == 0) return liste;
                    string sart = MagazaSarti(kolonlar, MagazaSilmeServisi.MagazaDegerleri(adi, id), "[" + adi + ", %", adi, id,
                                              MagazaSilmeServisi.PlatformYazimlari(platform), prm);
                    if (sart == null) return liste;
                    using (var cmd = new SQLiteCommand("SELECT DISTINCT tedarikci FROM magaza_tedarikci_secimi WHERE " + sart, conn))
                    {
                        foreach (var p in prm) cmd.Parameters.AddWithValue(p.Key, p.Value);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                string ted = rdr.IsDBNull(0) ? "" : rdr.GetString(0).Trim();
                                if (ted != "" && !liste.Contains(ted)) liste.Add(ted);
                            }
                        }
                    }
                }
            }
            catch { }
            return liste;
        }

        // ============================================================
        // DEVRALAN (hedef) TARAFI
        // ============================================================

        public static bool DevralEkraniAc(IWin32Window sahip, string beklenenPlatform = null)
        {
            // The form is modal. The return value tells the caller whether an install finished, so
            // the caller knows whether to refresh.
            using (var form = new DevralForm(beklenenPlatform))
            {
                form.ShowDialog(sahip);
                return form.Tamamlandi;
            }
        }

        /// <summary>
        /// Maps a trimmed platform name to a help-section key with an exact, case-sensitive match.
        /// A null or unknown name gives "magaza-ekle".
        /// </summary>
        private static string KilavuzBolumu(string platform)
        {
            switch ((platform ?? "").Trim())
            {
                case "Trendyol": return "magaza-trendyol";
                case "Hepsiburada": return "magaza-hepsiburada";
                case "N11": return "magaza-n11";
                case "Pazarama": return "magaza-pazarama";
                case "Ptt Avm": return "magaza-pttavm";
                case "İdefix": return "magaza-idefix";
                case "ÇiçekSepeti": return "magaza-ciceksepeti";
                case "Amazon": return "magaza-amazon";
                case "Trendruum": return "magaza-trendruum";
                default: return "magaza-ekle";
            }
        }

        /// <summary>
        /// Adds the take-over button and a help button beside an existing add button, in that
        /// button's parent; without a parent it returns null. Layout depends on `altinaKontrol`:
        /// without it the three buttons are centred on one row, with it the two new buttons are
        /// centred below that control.
        /// </summary>
        public static Button DevralDugmesiKur(Button ekleDugmesi, string platform, Func<Task> yenile, Control altinaKontrol = null)
        {
            if (ekleDugmesi == null || ekleDugmesi.Parent == null) return null;
            Control kap = ekleDugmesi.Parent;
            var btn = new Button
            {
                Name = "btnAyarlariylaDevral",
                Text = "Ayarlarıyla Mağaza Devral",
                Font = ekleDugmesi.Font,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(0, ekleDugmesi.Height),
                UseVisualStyleBackColor = true,
                TabIndex = ekleDugmesi.TabIndex + 1
            };
            kap.Controls.Add(btn);
            Button kilavuz = KilavuzDugmesi.Olustur(KilavuzBolumu(platform));
            kilavuz.MinimumSize = new Size(0, ekleDugmesi.Height);
            kap.Controls.Add(kilavuz);

            // Re-entry guard: moving buttons or growing the form raises `SizeChanged`/`Resize`,
            // which would call `yerlestir` again while it runs.
            bool yerlesiyor = false;
            Action yerlestir = () =>
            {
                if (yerlesiyor) return;
                yerlesiyor = true;
                try
                {
                    int genislik = kap.ClientSize.Width;
                    if (altinaKontrol == null)
                    {
                        // Example: client width 600 with widths 100, 180 and 80 gives a total of
                        // 100+10+180+10+80 = 380. The add button goes to x 110, the new button to
                        // 220 and help to 410; a total wider than the container clamps to 0.
                        int toplam = ekleDugmesi.Width + 10 + btn.Width + 10 + kilavuz.Width;
                        ekleDugmesi.Left = Math.Max(0, (genislik - toplam) / 2);
                        btn.Location = new Point(ekleDugmesi.Right + 10, ekleDugmesi.Top);
                        kilavuz.Location = new Point(btn.Right + 10, ekleDugmesi.Top);
                        return;
                    }
                    int ikili = btn.Width + 10 + kilavuz.Width;
                    btn.Location = new Point(Math.Max(0, (genislik - ikili) / 2), altinaKontrol.Bottom + 8);
                    kilavuz.Location = new Point(btn.Right + 10, btn.Top);
                    // When the container is a form, it is only ever grown so the buttons plus a
                    // 10-pixel margin fit; it is never shrunk.
                    if (kap is Form form && form.ClientSize.Height < btn.Bottom + 10)
                        form.ClientSize = new Size(form.ClientSize.Width, btn.Bottom + 10);
                }
                finally
                {
                    yerlesiyor = false;
                }
            };
            // The initial placement, then re-placement on size changes, because auto-sized buttons
            // change width with font and text.
            yerlestir();
            btn.SizeChanged += (s, e) => yerlestir();
            kilavuz.SizeChanged += (s, e) => yerlestir();
            ekleDugmesi.SizeChanged += (s, e) => yerlestir();
            kap.Resize += (s, e) => yerlestir();

            // After a completed take-over the caller's refresh is awaited. Its errors are ignored,
            // and it is skipped if the button was disposed while the dialog was open.
            btn.Click += async (s, e) =>
            {
                bool tamamlandi;
                try
                {
                    tamamlandi = DevralEkraniAc(kap.FindForm(), platform);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Devral ekranı açılamadı: " + ex.Message, "Mağaza Devral",
                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
                if (!tamamlandi || yenile == null || btn.IsDisposed) return;
                try { await yenile(); }
                catch { }
            };
            return btn;
        }

        /// <summary>
        /// Downloads all chunks into a temp file and replays its records into local databases. It
        /// wipes the sender's store data and the installing suppliers' rows first, then inserts
        /// inside per-database transactions. Only after commit does it ask the server to complete
        /// the transfer. It returns false with a logged reason on any refusal; exceptions from the
        /// replay propagate to the caller.
        /// </summary>
        private static async Task<bool> DevirKurAsync(string token, JObject bilgi, Action<string> log)
        {
            if (bilgi == null) return false;
            int parcaSayisi = bilgi["parca_sayisi"]?.Value<int>() ?? 0;
            // Zero or missing "parca_sayisi" is treated as an empty package.
            if (parcaSayisi <= 0)
            {
                log("Paket boş görünüyor.");
                return false;
            }

            // The temp file is named by the token and overwritten if it exists. Chunks are
            // decompressed and appended in order. Each chunk was cut after a whole line, so the
            // concatenation is the original line stream.
            string tmp = Path.Combine(Path.GetTempPath(), "pazarapi_devir_" + token + ".paket");
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            {
                for (int i = 0; i < parcaSayisi; i++)
                {
                    log("Parça indiriliyor " + (i + 1) + "/" + parcaSayisi + "...");
                    var cevap = await DevirCagriAsync(new JObject { ["action"] = "parca_indir", ["devir_token"] = token, ["sira"] = i });
                    if (cevap?["success"]?.Value<bool>() != true)
                    {
                        log("Parça inmedi: " + (cevap?["message"]?.ToString() ?? "?"));
                        return false;
                    }
                    using (var ms = new MemoryStream(Convert.FromBase64String(cevap["veri"].ToString())))
                    using (var gz = new GZipStream(ms, CompressionMode.Decompress))
                        gz.CopyTo(fs);
                }
            }

            // Table preparation errors are ignored so the install can continue.
            try { UrunAdiKelimeKurali.TablolariHazirla(); }
            catch { }

            try
            {
                string kaynakPlatform = "";
                string kaynakAd = "";
                string kaynakId = "";
                var tedarikciler = new List<string>();
                var atlananTedarikciler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Connections are opened lazily per database name, reused, and all disposed in the
                // finally block; the 8-second busy timeout lets writes wait on other users of the
                // same file.
                var baglantilar = new Dictionary<string, SQLiteConnection>(StringComparer.OrdinalIgnoreCase);
                Func<string, SQLiteConnection> baglan = db =>
                {
                    if (baglantilar.TryGetValue(db, out var mevcut)) return mevcut;
                    string yol = Path.Combine(Application.StartupPath, db + ".sqlite");
                    var yeni = new SQLiteConnection("Data Source=" + yol + ";Version=3;BusyTimeout=8000");
                    yeni.Open();
                    baglantilar[db] = yeni;
                    return yeni;
                };
                // Per "db|table" caches: whether the table exists, its columns, and whether it was
                // already wiped once. `idEsleme` maps "parentTable|oldId" to the new id, and
                // `eksikTablolar` feeds the closing note.
                var tabloVarMi = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                var kolonOnbellek = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                var temizlenenler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var idEsleme = new Dictionary<string, long>();
                var eksikTablolar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                try
                {
                    using (var okuyucu = new StreamReader(tmp, Encoding.UTF8))
                    {
                        // The first line must be the header written by the packager; without its
                        // "meta" field nothing is installed.
                        string ilkSatir = okuyucu.ReadLine();
                        JObject meta = ilkSatir != null ? JObject.Parse(ilkSatir) : null;
                        if (meta == null || meta["meta"] == null)
                        {
                            log("Paket başlığı okunamadı.");
                            return false;
                        }
                        kaynakPlatform = meta["platform"]?.ToString() ?? "";
                        kaynakAd = meta["magaza_adi"]?.ToString() ?? "";
                        kaynakId = meta["magaza_id"]?.ToString() ?? "";
                        foreach (var t in meta["tedarikciler"] as JArray ?? new JArray())
                            tedarikciler.Add(t.ToString());
                        log("Mağaza: " + kaynakAd + " (" + kaynakPlatform + ") | Tedarikçi: " +
                            (tedarikciler.Count == 0 ? "-" : string.Join(", ", tedarikciler)));

                        // "sizdeki_ad" is the name this account already uses for the same store.
                        // Renaming applies when it is non-empty and differs by ordinal comparison,
                        // e.g. source "Shop A", local "ShopA".
                        string sizdekiAd = bilgi["sizdeki_ad"]?.ToString()?.Trim() ?? "";
                        bool adCevir = sizdekiAd.Length > 0 && !string.Equals(sizdekiAd, kaynakAd, StringComparison.Ordinal);
                        if (adCevir)
                            log("Mağaza sizde \"" + sizdekiAd + "\" adıyla kayıtlı; ayarlar bu ada çevrilerek kurulacak.");

                        var anaDb = baglan("opencartdb");
                        // Records which suppliers a given token has installed here. On a retry
                        // with the same code, a supplier installed by the earlier attempt is not
                        // mistaken for pre-existing local data and skipped.
                        using (var cmd = new SQLiteCommand(@"CREATE TABLE IF NOT EXISTS magaza_devir_kurulum
                            (token TEXT NOT NULL, tedarikci TEXT NOT NULL, PRIMARY KEY(token, tedarikci));", anaDb))
                            cmd.ExecuteNonQuery();

                        foreach (string ted in tedarikciler)
                        {
                            bool dahaOnceKuruldu;
                            using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM magaza_devir_kurulum WHERE token=@t AND tedarikci=@d", anaDb))
                            {
                                cmd.Parameters.AddWithValue("@t", token);
                                cmd.Parameters.AddWithValue("@d", ted);
                                dahaOnceKuruldu = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                            }
                            // Suppliers recorded for this token are installed again without the
                            // pre-existence check.
                            if (dahaOnceKuruldu) continue;

                            bool sizdeVar = false;
                            // A supplier that already has products here is skipped so its local
                            // rows are kept. A query error, such as a missing `urun_tablosu`,
                            // leaves `sizdeVar` false.
                            using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM urun_tablosu WHERE kaynak_adi=@d LIMIT 1", anaDb))
                            {
                                cmd.Parameters.AddWithValue("@d", ted);
                                try { sizdeVar = Convert.ToInt32(cmd.ExecuteScalar()) > 0; }
                                catch { }
                            }
                            if (sizdeVar)
                            {
                                atlananTedarikciler.Add(ted);
                                log("UYARI: \"" + ted + "\" tedarikçisi sizde zaten var - bu tedarikçinin verileri paketten ATLANDI (mevcut verileriniz korunuyor).");
                            }
                            else
                            {
                                using (var cmd = new SQLiteCommand("INSERT OR IGNORE INTO magaza_devir_kurulum (token, tedarikci) VALUES (@t, @d)", anaDb))
                                {
                                    cmd.Parameters.AddWithValue("@t", token);
                                    cmd.Parameters.AddWithValue("@d", ted);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }

                        log("Yerel hazırlık temizliği...");
                        // The sender's store data is wiped first. With renaming, if the first pass
                        // reported no failed parts, a second pass wipes the local name, and its
                        // result is kept when that pass did report failures. Any failed part stops
                        // the install before any insert.
                        var temizlik = MagazaSilmeServisi.YerelTemizle(kaynakPlatform, kaynakAd, kaynakId);
                        if (adCevir && temizlik.Item2.Count == 0)
                        {
                            var ikinci = MagazaSilmeServisi.YerelTemizle(kaynakPlatform, sizdekiAd, kaynakId);
                            if (ikinci.Item2.Count > 0) temizlik = ikinci;
                        }
                        if (temizlik.Item2.Count > 0)
                        {
                            log("Yerel dosyaların " + temizlik.Item2.Count + " bölümüne yazılamıyor (program meşgul olabilir); kurulum durduruldu.");
                            log("Diğer pencereleri kapatıp yeniden deneyin.");
                            return false;
                        }

                        log("Kayıtlar kuruluyor...");
                        int kurulan = 0;
                        // One transaction per database, opened on first use. All are committed at
                        // the end or all rolled back on an exception, but the commits run one
                        // database after another.
                        var islemler = new Dictionary<string, SQLiteTransaction>(StringComparer.OrdinalIgnoreCase);
                        Func<string, SQLiteConnection> islemliBaglan = db =>
                        {
                            var c = baglan(db);
                            if (!islemler.ContainsKey(db)) islemler[db] = c.BeginTransaction();
                            return c;
                        };

                        try
                        {
                            string satirMetni;
                            while ((satirMetni = okuyucu.ReadLine()) != null)
                            {
                                // Blank lines, such as a trailing newline, are skipped.
                                if (satirMetni.Length == 0) continue;
                                var kayit = JObject.Parse(satirMetni);
                                string db = kayit["d"]?.ToString();
                                string tablo = kayit["t"]?.ToString();
                                var satirObj = kayit["r"] as JObject;
                                // Records are dropped when they name anything other than a plain
                                // database file in the application folder, or a table that belongs
                                // to another platform.
                                if (db == null || tablo == null || satirObj == null || !UygulamaDbAdiMi(db) ||
                                    MagazaSilmeServisi.TabloBaskaPlatformunMu(db, tablo, kaynakPlatform))
                                    continue;

                                var conn = islemliBaglan(db);
                                string anahtar = db + "|" + tablo;
                                // A table missing from this installation is noted once and its
                                // records skipped.
                                if (!tabloVarMi.TryGetValue(anahtar, out bool tabloVar))
                                {
                                    using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@n", conn))
                                    {
                                        cmd.Parameters.AddWithValue("@n", tablo);
                                        tabloVar = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                                    }
                                    tabloVarMi[anahtar] = tabloVar;
                                    if (!tabloVar) eksikTablolar.Add(anahtar);
                                }
                                if (!tabloVar) continue;

                                if (!kolonOnbellek.TryGetValue(anahtar, out var kolonlar))
                                {
                                    kolonlar = KolonListesi(conn, tablo);
                                    kolonOnbellek[anahtar] = kolonlar;
                                }
                                // The same classification as on export decides whether rows are
                                // store-keyed or supplier-keyed.
                                bool magazaKolonlu = kolonlar.Contains("magaza") || kolonlar.Contains("magaza_adi") || kolonlar.Contains("magaza_id");
                                string tedKolon = kolonlar.Contains("tedarikci") ? "tedarikci" : kolonlar.Contains("kaynak_adi") ? "kaynak_adi" : null;

                                // Rows of a supplier kept local are ignored in supplier-keyed
                                // tables that have no store column.
                                if (!magazaKolonlu && tedKolon != null && satirObj[tedKolon] != null &&
                                    atlananTedarikciler.Contains(satirObj[tedKolon].ToString()))
                                    continue;

                                // The first record for a supplier-keyed table deletes that table's
                                // existing rows for the suppliers being installed, so the package
                                // replaces them instead of duplicating them. For a family parent,
                                // its children are deleted first through a subquery on parent ids.
                                // Delete errors are ignored.
                                if (!temizlenenler.Contains(anahtar))
                                {
                                    temizlenenler.Add(anahtar);
                                    if (!magazaKolonlu && tedKolon != null)
                                    {
                                        var kurulacaklar = new List<string>();
                                        foreach (string ted in tedarikciler)
                                            if (!atlananTedarikciler.Contains(ted)) kurulacaklar.Add(ted);
                                        if (kurulacaklar.Count > 0)
                                        {
                                            var prm = new Dictionary<string, object>();
                                            string sart = KolonInSarti(tedKolon, kurulacaklar, prm);
                                            var aile = _aileler.Find(a => string.Equals(a.Parent, tablo, StringComparison.OrdinalIgnoreCase));
                                            if (aile != null)
                                            {
                                                foreach (string cocuk in aile.Cocuklar)
                                                {
                                                    using (var cmd = new SQLiteCommand("DELETE FROM [" + cocuk + "] WHERE " + aile.FkKolon +
                                                                                       " IN (SELECT id FROM [" + tablo + "] WHERE " + sart + ")", conn))
                                                    {
                                                        foreach (var p in prm) cmd.Parameters.AddWithValue(p.Key, p.Value);
                                                        try { cmd.ExecuteNonQuery(); }
                                                        catch { }
                                                    }
                                                }
                                            }
                                            using (var cmd = new SQLiteCommand("DELETE FROM [" + tablo + "] WHERE " + sart, conn))
                                            {
                                                foreach (var p in prm) cmd.Parameters.AddWithValue(p.Key, p.Value);
                                                try { cmd.ExecuteNonQuery(); }
                                                catch { }
                                            }
                                        }
                                    }
                                }

                                // A child's parent id is rewritten through `idEsleme`. Example:
                                // parent old id 42 inserted as 1017 gives key
                                // "kategori_eslestirme|42" → 1017. If the parent was not inserted,
                                // or the table has no known parent ("" key), the child is dropped.
                                if (_cocukTablolarSet.Contains(tablo) && satirObj["eslestirme_id"] != null)
                                {
                                    string parent = ParentTablosu(tablo);
                                    long eskiId = satirObj["eslestirme_id"].Value<long>();
                                    if (!idEsleme.TryGetValue(parent + "|" + eskiId, out long yeniId)) continue;
                                    satirObj["eslestirme_id"] = yeniId;
                                }
                                // This history table points at the second family's parent. Its
                                // reference is rewritten when a new id is known and otherwise left
                                // unchanged.
                                if (string.Equals(tablo, "trendyol_magaza_gonderim_gecmisi", StringComparison.OrdinalIgnoreCase) &&
                                    satirObj["eslestirme_id"] != null &&
                                    long.TryParse(satirObj["eslestirme_id"].ToString(), out long gecmisEskiId) &&
                                    idEsleme.TryGetValue("trendyol_urun_eslestirme|" + gecmisEskiId, out long gecmisYeniId))
                                {
                                    satirObj["eslestirme_id"] = gecmisYeniId;
                                }

                                // Lookup duplicate check: every key column must exist in both the
                                // row and the table. If any is missing, no check is made and the
                                // insert goes ahead.
                                if (_sozlukTablolar.TryGetValue(tablo, out string[] sozlukKolonlari))
                                {
                                    bool zatenVar = false;
                                    using (var cmd = new SQLiteCommand(conn) { Transaction = islemler[db] })
                                    {
                                        var kosullar = new List<string>();
                                        int n = 0;
                                        bool tamam = true;
                                        foreach (string k in sozlukKolonlari)
                                        {
                                            if (satirObj[k] == null || !kolonlar.Contains(k)) { tamam = false; break; }
                                            string p = "@s" + n++;
                                            kosullar.Add("[" + k + "] = " + p);
                                            cmd.Parameters.AddWithValue(p, JsonDeger(satirObj[k]));
                                        }
                                        if (tamam && kosullar.Count > 0)
                                        {
                                            cmd.CommandText = "SELECT COUNT(*) FROM [" + tablo + "] WHERE " + string.Join(" AND ", kosullar);
                                            zatenVar = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                                        }
                                    }
                                    if (zatenVar) continue;
                                }

                                // The old parent id is -1 for rows that are not family parents.
                                long pid = kayit["pid"] != null ? kayit["pid"].Value<long>() : -1;
                                var kolonAdlari = new List<string>();
                                var paramAdlari = new List<string>();
                                using (var cmd = new SQLiteCommand(conn) { Transaction = islemler[db] })
                                {
                                    int n = 0;
                                    foreach (var prop in satirObj.Properties())
                                    {
                                        // Only columns that exist in the target table are written,
                                        // and "id" is never written, so the target assigns fresh
                                        // ids.
                                        if (!kolonlar.Contains(prop.Name) || string.Equals(prop.Name, "id", StringComparison.OrdinalIgnoreCase)) continue;
                                        JToken deger = prop.Value;
                                        // Store-name rewriting for `magaza`/`magaza_adi` values.
                                        // An exact match becomes the local name, and the bracketed
                                        // form keeps its suffix: "[Shop A, 123]" becomes "[ShopA,
                                        // 123]", since `Substring(1 + length)` keeps ", 123]".
                                        if (adCevir && deger != null && deger.Type == JTokenType.String &&
                                            (string.Equals(prop.Name, "magaza", StringComparison.OrdinalIgnoreCase) ||
                                             string.Equals(prop.Name, "magaza_adi", StringComparison.OrdinalIgnoreCase)))
                                        {
                                            string metin = deger.ToString();
                                            if (string.Equals(metin, kaynakAd, StringComparison.Ordinal))
                                                deger = sizdekiAd;
                                            else if (metin.StartsWith("[" + kaynakAd + ", ", StringComparison.Ordinal) &&
                                                     metin.EndsWith("]", StringComparison.Ordinal))
                                                deger = "[" + sizdekiAd + metin.Substring(1 + kaynakAd.Length);
                                        }
                                        string p = "@v" + n++;
                                        kolonAdlari.Add("[" + prop.Name + "]");
                                        paramAdlari.Add(p);
                                        cmd.Parameters.AddWithValue(p, JsonDeger(deger));
                                    }
                                    // A row with no matching columns is skipped and not counted;
                                    // `continue` still disposes the command.
                                    if (kolonAdlari.Count == 0) continue;

                                    cmd.CommandText = "INSERT OR IGNORE INTO [" + tablo + "] (" + string.Join(",", kolonAdlari) +
                                                      ") VALUES (" + string.Join(",", paramAdlari) + ")";
                                    // `INSERT OR IGNORE` leaves out rows that break a unique
                                    // constraint. Then `eklenen` is 0, no id is mapped, and that
                                    // parent's children are dropped later.
                                    int eklenen = cmd.ExecuteNonQuery();
                                    if (pid >= 0 && eklenen > 0)
                                    {
                                        using (var idCmd = new SQLiteCommand("SELECT last_insert_rowid()", conn))
                                        {
                                            long yeniId = Convert.ToInt64(idCmd.ExecuteScalar());
                                            if (yeniId > 0) idEsleme[tablo + "|" + pid] = yeniId;
                                        }
                                    }
                                }
                                // Progress is logged every 5,000 inserted or processed rows.
                                if (++kurulan % 5000 == 0)
                                    log("  " + kurulan.ToString("N0") + " kayıt kuruldu...");
                            }
                            // Runs only when every line was replayed without an exception.
                            foreach (var islem in islemler) islem.Value.Commit();
                        }
                        catch
                        {
                            // On any exception every open transaction is rolled back, errors in
                            // rollback are ignored, and the exception is rethrown to the caller.
                            foreach (var islem in islemler)
                            {
                                try { islem.Value.Rollback(); }
                                catch { }
                            }
                            throw;
                        }

                        log("Toplam " + kurulan.ToString("N0") + " kayıt kuruldu.");
                        if (eksikTablolar.Count > 0)
                            log("(not: " + eksikTablolar.Count + " kayıt türü program sürümünüzde bulunmadığı için atlandı - programınızı güncel tutmanız önerilir)");
                    }
                }
                finally
                {
                    // Connections are closed whether or not the replay succeeded, before any
                    // server call.
                    foreach (var b in baglantilar)
                    {
                        try { b.Value.Dispose(); }
                        catch { }
                    }
                }

                log("Mağaza üyeliğinize alınıyor...");
                // Completion is requested only after the local commit. If it fails, the installed
                // rows stay and the code remains usable for a retry.
                var sonuc = await DevirCagriAsync(new JObject { ["action"] = "tamamla", ["devir_token"] = token });
                if (sonuc?["success"]?.Value<bool>() != true)
                {
                    log("Tamamlama başarısız: " + (sonuc?["message"]?.ToString() ?? "?"));
                    return false;
                }
                log(sonuc["message"]?.ToString() ?? "Tamamlandı.");
                return true;
            }
            finally
            {
                // The downloaded package file is removed whether the replay succeeded or failed.
                try { File.Delete(tmp); }
                catch { }
            }
        }

        // Paketteki veritabanı adı, uygulama klasöründeki bir .sqlite dosyasının adı olmalıdır.
        private static bool UygulamaDbAdiMi(string db)
        {
            // Names containing invalid file-name characters, which include path separators, are
            // rejected. The resolved file's directory must then equal the application folder, e.g.
            // "opencartdb" resolves to the folder's `opencartdb.sqlite`.
            if (string.IsNullOrEmpty(db) || db.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            string kok = Path.GetFullPath(Application.StartupPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string yol = Path.GetFullPath(Path.Combine(kok, db + ".sqlite"));
            return string.Equals(Path.GetDirectoryName(yol)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                                 kok, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A linear search over the family list. An unknown child gives "", whose map keys never
        /// match, so such rows are dropped.
        /// </summary>
        private static string ParentTablosu(string cocuk)
        {
            foreach (var aile in _aileler)
            {
                foreach (string c in aile.Cocuklar)
                {
                    if (string.Equals(c, cocuk, StringComparison.OrdinalIgnoreCase)) return aile.Parent;
                }
            }
            return "";
        }

        /// <summary>
        /// Devri tamamlanmış (alıcı tarafından kurulmuş) mağazaların bu bilgisayardaki
        /// yerel verilerini temizler ve merkeze bildirir.
        /// </summary>
        public static async Task KaynakYoklamasiAsync(Action<string> log)
        {
            // Handles transfers the server lists as completed for this account. Each one gets the
            // same local wipe on the thread pool, and only a wipe with no failed parts is
            // confirmed with "temizlik_ok". Unconfirmed ones come back on the next call. Every
            // error, network included, is swallowed.
            try
            {
                var cevap = await DevirCagriAsync(new JObject { ["action"] = "tamamlananlar" });
                if (cevap?["success"]?.Value<bool>() != true) return;
                var devirler = cevap["devirler"] as JArray;
                if (devirler == null || devirler.Count == 0) return;

                foreach (var d in devirler)
                {
                    string platform = d["pazaryeri"]?.ToString() ?? "";
                    string adi = d["magaza_adi"]?.ToString() ?? "";
                    string id = d["magaza_id"]?.ToString() ?? "";
                    string token = d["devir_token"]?.ToString() ?? "";
                    // Only an empty id falls back to the name here; "-" is passed through
                    // unchanged.
                    if (id == "") id = adi;

                    log("[DEVİR] \"" + adi + "\" (" + platform + ") devri tamamlanmış; yerel ayarlar temizleniyor...");
                    var temizlik = await Task.Run(() => MagazaSilmeServisi.YerelTemizle(platform, adi, id));
                    if (temizlik.Item2.Count > 0)
                    {
                        log("[DEVİR] Temizlik tamamlanamadı (" + temizlik.Item2.Count + " tablo kilitli olabilir); bir sonraki açılışta yeniden denenecek.");
                    }
                    else
                    {
                        int toplam = 0;
                        foreach (var t in temizlik.Item1) toplam += t.Value;
                        await DevirCagriAsync(new JObject { ["action"] = "temizlik_ok", ["devir_token"] = token });
                        log("[DEVİR] \"" + adi + "\" yerel temizliği bitti (" + toplam.ToString("N0") + " kayıt).");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A new `HttpClient` is created per call, with a 120-second timeout and the global bearer
        /// token. A non-JSON body becomes a failure object carrying the HTTP status. Transport
        /// errors and timeouts are not caught here; they reach the caller as exceptions.
        /// </summary>
        private static async Task<JObject> DevirCagriAsync(JObject govde)
        {
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(120);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                var cevap = await client.PostAsync(DevirUrl,
                    new StringContent(govde.ToString(Formatting.None), Encoding.UTF8, "application/json"));
                string metin = await cevap.Content.ReadAsStringAsync();
                try
                {
                    return JObject.Parse(metin);
                }
                catch
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["message"] = "Sunucu geçersiz yanıt döndürdü (HTTP " + (int)cevap.StatusCode + ")"
                    };
                }
            }
        }

        /// <summary>
        /// Names of all tables in the file, including SQLite's internal ones, which the export loop
        /// filters out.
        /// </summary>
        private static List<string> TabloListesi(SQLiteConnection conn)
        {
            var liste = new List<string>();
            using (var cmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table'", conn))
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read()) liste.Add(rdr.GetString(0));
            }
            return liste;
        }

        /// <summary>
        /// Builds the select list. Columns whose declared type contains DATE or TIME are cast to
        /// text under the same name, e.g. "CAST([created_at] AS TEXT) AS [created_at]", so the
        /// stored text is read rather than a converted value. On failure or no columns it falls
        /// back to "*".
        /// </summary>
        private static string SecimListesi(SQLiteConnection conn, string tablo)
        {
            var liste = new List<string>();
            try
            {
                using (var cmd = new SQLiteCommand("PRAGMA table_info([" + tablo + "])", conn))
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        string ad = rdr["name"].ToString();
                        string tur = (rdr["type"] ?? "").ToString();
                        bool tarihli = tur.IndexOf("DATE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       tur.IndexOf("TIME", StringComparison.OrdinalIgnoreCase) >= 0;
                        liste.Add(tarihli ? "CAST([" + ad + "] AS TEXT) AS [" + ad + "]" : "[" + ad + "]");
                    }
                }
            }
            catch { }
            return liste.Count == 0 ? "*" : string.Join(", ", liste);
        }

        /// <summary>
        /// A case-insensitive column set. A missing table or an error yields an empty set, which
        /// callers treat as "no such table".
        /// </summary>
        private static HashSet<string> KolonListesi(SQLiteConnection conn, string tablo)
        {
            var kolonlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var cmd = new SQLiteCommand("PRAGMA table_info([" + tablo + "])", conn))
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read()) kolonlar.Add(rdr["name"].ToString());
                }
            }
            catch { }
            return kolonlar;
        }

        private static string KolonInSarti(string kolon, List<string> degerler, Dictionary<string, object> paramlar)
        {
            var adlar = new List<string>();
            int n = paramlar.Count;
            foreach (string d in degerler)
            {
                string p = "@k" + n++;
                adlar.Add(p);
                paramlar[p] = d;
            }
            return kolon + " IN (" + string.Join(",", adlar) + ")";
        }

        /// <summary>
        /// Builds the store condition: `magaza` matches any known store value or the bracketed LIKE
        /// pattern, and `magaza_adi`/`magaza_id` match exactly; the parts are OR-ed. A platform
        /// column then adds AND over all spellings, or else a `pazaryeri` column adds a lower-case
        /// compare with the key of the first spelling. It returns null when no store column exists.
        /// </summary>
        private static string MagazaSarti(HashSet<string> kolonlar, List<string> degerler, string likeKalip, string adi, string id,
                                          List<string> platformlar, Dictionary<string, object> paramlar)
        {
            var parcalar = new List<string>();
            int n = paramlar.Count;
            if (kolonlar.Contains("magaza"))
            {
                var adlar = new List<string>();
                foreach (string d in degerler)
                {
                    string p = "@m" + n++;
                    adlar.Add(p);
                    paramlar[p] = d;
                }
                string likeParam = "@m" + n++;
                paramlar[likeParam] = likeKalip;
                parcalar.Add("(magaza IN (" + string.Join(",", adlar) + ") OR magaza LIKE " + likeParam + ")");
            }
            if (kolonlar.Contains("magaza_adi"))
            {
                string p = "@m" + n++;
                paramlar[p] = adi;
                parcalar.Add("magaza_adi = " + p);
            }
            if (kolonlar.Contains("magaza_id"))
            {
                string p = "@m" + n++;
                paramlar[p] = id;
                parcalar.Add("magaza_id = " + p);
            }
            if (parcalar.Count == 0) return null;

            string sart = "(" + string.Join(" OR ", parcalar) + ")";
            if (kolonlar.Contains("platform"))
            {
                var adlar = new List<string>();
                foreach (string pl in platformlar)
                {
                    string p = "@p" + n++;
                    adlar.Add(p);
                    paramlar[p] = pl;
                }
                sart = sart + " AND platform IN (" + string.Join(",", adlar) + ")";
            }
            else if (kolonlar.Contains("pazaryeri") && platformlar.Count > 0)
            {
                string p = "@p" + n++;
                paramlar[p] = MagazaSilmeServisi.PazaryeriAnahtari(platformlar[0]);
                sart = sart + " AND LOWER(pazaryeri) = " + p;
            }
            return sart;
        }

        /// <summary>
        /// Turns a reader value into JSON: null becomes JSON null, and byte arrays become
        /// "__b64:"-prefixed base64 so `JsonDeger` can restore them.
        /// </summary>
        private static JToken DegerJson(object v)
        {
            if (v == null) return JValue.CreateNull();
            if (v is byte[] bytes) return "__b64:" + Convert.ToBase64String(bytes);
            return JToken.FromObject(v);
        }

        /// <summary>
        /// The reverse of `DegerJson` for insert parameters. Integers become long, floats double,
        /// and booleans 1/0. A "__b64:" string with invalid base64 falls back to the plain string.
        /// Other token types are bound as their text.
        /// </summary>
        private static object JsonDeger(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return DBNull.Value;
            if (t.Type == JTokenType.String)
            {
                string s = t.ToString();
                if (s.StartsWith("__b64:", StringComparison.Ordinal))
                {
                    try { return Convert.FromBase64String(s.Substring(6)); }
                    catch { }
                }
                return s;
            }
            if (t.Type == JTokenType.Integer) return t.Value<long>();
            if (t.Type == JTokenType.Float) return t.Value<double>();
            if (t.Type == JTokenType.Boolean) return t.Value<bool>() ? 1 : 0;
            return t.ToString();
        }

        /// <summary>
        /// Modal dialog showing the transfer code in a read-only box with a copy button; a
        /// clipboard error leaves the button text unchanged.
        /// </summary>
        private static void TokenGoster(string token, string magazaAdi, string platform, int toplamSatir, int parcaSayisi)
        {
            using (var f = new Form
            {
                Text = "Devir Kodu - " + magazaAdi,
                Size = new Size(560, 230),
                StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = false,
                MaximizeBox = false,
                FormBorderStyle = FormBorderStyle.FixedDialog
            })
            {
                f.Controls.Add(new Label
                {
                    Text = "Devredilecek mağaza: " + magazaAdi + " (" + platform + ")",
                    Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
                    Location = new Point(14, 12),
                    AutoSize = true
                });
                f.Controls.Add(new Label
                {
                    Text = "Paket yüklendi (" + toplamSatir.ToString("N0") + " kayıt, " + parcaSayisi +
                           " parça). Kod 72 saat geçerli ve tek kullanımlıktır.\n" +
                           "Aşağıdaki DEVİR KODUNU mağaza sahibine iletin. Kendi PazarApi'sinde\n" +
                           platform + " Mağaza Ekle ekranındaki \"Ayarlarıyla Mağaza Devral\" düğmesine girecek.",
                    Location = new Point(14, 40),
                    Size = new Size(520, 56)
                });
                f.Controls.Add(new TextBox
                {
                    Text = token, ReadOnly = true, Font = new Font("Consolas", 11f, FontStyle.Bold),
                    Location = new Point(14, 104), Size = new Size(410, 26)
                });
                var kopyala = new Button { Text = "Kopyala", Location = new Point(432, 102), Size = new Size(100, 28) };
                kopyala.Click += (s, e) =>
                {
                    try
                    {
                        Clipboard.SetText(token);
                        kopyala.Text = "Kopyalandı";
                    }
                    catch { }
                };
                f.Controls.Add(kopyala);
                var kapat = new Button { Text = "Kapat", Location = new Point(432, 146), Size = new Size(100, 28) };
                kapat.Click += (s, e) => f.Close();
                f.Controls.Add(kapat);
                f.ShowDialog();
            }
        }

        /// <summary>
        /// Two-step dialog: `SorgulaAsync` stores the server's description and the queried code and
        /// enables the take-over button, and `DevralAsync` installs using those stored values.
        /// `Tamamlandi` is read by `DevralEkraniAc` after the dialog closes.
        /// </summary>
        private sealed class DevralForm : Form
        {
            private readonly TextBox txtToken;
            private readonly Button btnSorgula;
            private readonly Button btnDevral;
            private readonly Label lblBilgi;
            private readonly TextBox txtLog;
            /// <summary>
            /// The last server answer, overwritten even by a failed query.
            /// </summary>
            private JObject _bilgi;
            /// <summary>
            /// The code of the last successful query; a failed query does not clear it.
            /// </summary>
            private string _bilgiToken;
            private readonly string _beklenenPlatform;

            public bool Tamamlandi { get; private set; }

            public DevralForm(string beklenenPlatform = null)
            {
                _beklenenPlatform = beklenenPlatform;
                Text = "Mağaza Devral";
                StartPosition = FormStartPosition.CenterParent;
                Size = new Size(640, 460);
                MinimizeBox = false;
                MaximizeBox = false;
                FormBorderStyle = FormBorderStyle.FixedDialog;

                Controls.Add(new Label { Text = "Devir Kodu:", Location = new Point(14, 18), AutoSize = true });
                txtToken = new TextBox { Location = new Point(95, 14), Size = new Size(380, 24) };
                Controls.Add(txtToken);
                btnSorgula = new Button { Text = "Sorgula", Location = new Point(485, 12), Size = new Size(120, 28) };
                btnSorgula.Click += async (s, e) => await SorgulaAsync();
                Controls.Add(btnSorgula);
                lblBilgi = new Label
                {
                    Location = new Point(14, 50), Size = new Size(596, 60),
                    Text = "Devri yapan kişiden aldığınız kodu girip Sorgula'ya basın."
                };
                Controls.Add(lblBilgi);
                btnDevral = new Button
                {
                    Text = "Devralmayı Başlat", Location = new Point(14, 114), Size = new Size(591, 34),
                    BackColor = Color.ForestGreen, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Enabled = false
                };
                btnDevral.Click += async (s, e) => await DevralAsync();
                Controls.Add(btnDevral);
                txtLog = new TextBox
                {
                    Location = new Point(14, 158), Size = new Size(591, 250), Multiline = true, ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical
                };
                Controls.Add(txtLog);
            }

            /// <summary>
            /// Callable from any thread. Calls from the install worker are re-posted to the UI
            /// thread, and calls after the box is disposed are dropped.
            /// </summary>
            private void Log(string m)
            {
                if (txtLog.IsDisposed) return;
                if (txtLog.InvokeRequired)
                {
                    txtLog.BeginInvoke((MethodInvoker)delegate { Log(m); });
                    return;
                }
                txtLog.AppendText(m + Environment.NewLine);
            }

            private async Task SorgulaAsync()
            {
                // Codes are trimmed and upper-cased; DevralAsync uses the code of the last successful query.
                string token = txtToken.Text.Trim().ToUpperInvariant();
                // Codes shorter than 10 characters are rejected without contacting the server.
                if (token.Length < 10)
                {
                    lblBilgi.Text = "Geçerli bir devir kodu girin.";
                    return;
                }
                btnSorgula.Enabled = false;
                try
                {
                    _bilgi = await DevirCagriAsync(new JObject { ["action"] = "bilgi", ["devir_token"] = token });
                    // A failed query disables the take-over button even if an earlier query
                    // succeeded.
                    if (_bilgi?["success"]?.Value<bool>() != true)
                    {
                        lblBilgi.Text = "Sorgu başarısız: " + (_bilgi?["message"]?.ToString() ?? "merkeze ulaşılamadı");
                        btnDevral.Enabled = false;
                        return;
                    }
                    // Size shown in MB: 5,242,880 bytes gives "5.0".
                    long toplamBayt = _bilgi["toplam_bayt"]?.Value<long>() ?? 0;
                    string gorunenAd = _bilgi["kaynak_gorunen_ad"]?.ToString();
                    // The display name falls back from the source's display name to the local name
                    // and then to the raw store name.
                    if (string.IsNullOrEmpty(gorunenAd)) gorunenAd = _bilgi["sizdeki_ad"]?.ToString();
                    if (string.IsNullOrEmpty(gorunenAd)) gorunenAd = _bilgi["magaza_adi"]?.ToString();
                    lblBilgi.Text = "Platform: " + _bilgi["pazaryeri"]?.ToString() + "   Mağaza: " + gorunenAd +
                                    " (" + _bilgi["magaza_id"]?.ToString() + ")\nPaket: " + _bilgi["parca_sayisi"]?.ToString() +
                                    " parça, " + (toplamBayt / 1024d / 1024d).ToString("0.0") + " MB sıkışık veri.";
                    string pazaryeri = _bilgi["pazaryeri"]?.ToString() ?? "";
                    // A platform different from the calling screen's is only noted; the take-over
                    // is still allowed.
                    if (!string.IsNullOrEmpty(_beklenenPlatform) && pazaryeri != "" &&
                        !string.Equals(pazaryeri, _beklenenPlatform, StringComparison.OrdinalIgnoreCase))
                    {
                        lblBilgi.Text += "\nNot: Bu kod " + pazaryeri + " mağazasına ait; devirden sonra " + pazaryeri +
                                         " Mağaza Ekle ekranında görünür.";
                    }
                    _bilgiToken = token;
                    btnDevral.Enabled = true;
                }
                catch (Exception ex)
                {
                    lblBilgi.Text = "Sorgu başarısız: " + ex.Message;
                    btnDevral.Enabled = false;
                }
                finally
                {
                    btnSorgula.Enabled = true;
                }
            }

            private async Task DevralAsync()
            {
                // Uses the code from the last successful query; the typed text is used only if no
                // query has succeeded.
                string token = _bilgiToken ?? txtToken.Text.Trim().ToUpperInvariant();
                string pazaryeri = _bilgi?["pazaryeri"]?.ToString() ?? "?";
                string magazaId = _bilgi?["magaza_id"]?.ToString() ?? "?";
                bool sizdeKayitli = _bilgi?["sizde_kayitli"]?.Value<bool>() ?? false;
                string sizdekiAd = _bilgi?["sizdeki_ad"]?.ToString() ?? "";
                string gorunenAd = _bilgi?["kaynak_gorunen_ad"]?.ToString() ?? "";
                // The local name is used as the display name only when the store is already
                // registered here.
                if (string.IsNullOrEmpty(gorunenAd) && sizdeKayitli) gorunenAd = sizdekiAd;
                if (string.IsNullOrEmpty(gorunenAd)) gorunenAd = _bilgi?["magaza_adi"]?.ToString() ?? "?";
                long toplamBayt = _bilgi?["toplam_bayt"]?.Value<long>() ?? 0;

                string paketSatiri = "•  Pakette " + (_bilgi?["parca_sayisi"]?.ToString() ?? "?") + " parça, " +
                                     (toplamBayt / 1024d / 1024d).ToString("0.0") +
                                     " MB sıkışık veri var; kurulum birkaç\n    dakika sürebilir. Kurulum bitmeden bu pencereyi kapatmayın.";
                string govde;
                if (sizdeKayitli)
                {
                    string adSatiri = !string.Equals(sizdekiAd, gorunenAd, StringComparison.Ordinal)
                        ? "•  Devredende ad \"" + gorunenAd + "\"; ayarlar sizin adınıza (\"" + sizdekiAd + "\")\n    çevrilerek kurulacak.\n\n"
                        : "•  Ad iki tarafta da aynı; ayarlar birebir kurulacak (çeviri gerekmiyor).\n\n";
                    govde = "•  Bu mağaza üyeliğinizde \"" + sizdekiAd + "\" adıyla ZATEN KAYITLI.\n\n" + adSatiri +
                            "•  Bu mağazanın ayarları, devredenin gönderdiği TAM ayar takımıyla\n" +
                            "    değiştirilecek — devirden sonra geçerli olan yalnız devredenin ayarlarıdır.\n" +
                            "    Diğer mağazalarınıza, ürünlerinize ve sipariş geçmişinize DOKUNULMAZ.\n\n" +
                            "•  Devredenin mağaza kaydı arşive alınacak; aboneliğiniz kendi kaydınızdan\n" +
                            "    aynen devam edecek.\n\n" + paketSatiri;
                }
                else
                {
                    govde = "•  Mağaza, devredenin üyeliğinden sizin üyeliğinize taşınacak.\n\n" +
                            "•  Mağazanın tüm ayarları (ürünler, eşleştirmeler, kâr oranları, kargo,\n" +
                            "    kod ayarları...) bu bilgisayara kurulacak.\n\n" + paketSatiri;
                }

                // An already registered store gets the red warning and an 8-second countdown; a
                // new store gets 5 seconds.
                if (!OkutanOnay("Mağaza Devral",
                        sizdeKayitli ? "⚠  MEVCUT AYARLARINIZ DEĞİŞECEK" : "MAĞAZA DEVRALMA ONAYI",
                        "Gelen mağaza: \"" + gorunenAd + "\" (" + pazaryeri + " / " + magazaId + ")",
                        govde, "Okudum; onaylıyorum.", "Devral", sizdeKayitli ? 8 : 5,
                        sizdeKayitli ? Color.Firebrick : Color.SteelBlue))
                    return;

                // Inputs are locked for the whole install so the code cannot change or be
                // submitted twice.
                btnDevral.Enabled = false;
                btnSorgula.Enabled = false;
                txtToken.Enabled = false;
                try
                {
                    // The install runs on the thread pool; `Log` marshals its messages back to the
                    // UI thread.
                    bool tamam = await Task.Run(() => DevirKurAsync(token, _bilgi, Log));
                    if (tamam)
                    {
                        // After success the inputs stay disabled, so the same code cannot be
                        // submitted again from this dialog.
                        Tamamlandi = true;
                        Log("");
                        Log("DEVİR TAMAMLANDI. Mağaza artık üyeliğinizde; ayarlar kuruldu.");
                        Log("Mağazayı görmek için ilgili pazaryerinin Mağaza Ekle ekranını açın.");
                        MessageBox.Show("Devir tamamlandı! Mağaza ve tüm ayarları üyeliğinize kuruldu.", "Mağaza Devral",
                            MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                    else
                    {
                        Log("");
                        // After a refused install the inputs are re-enabled for a retry with the
                        // same code.
                        Log("Devir TAMAMLANMADI. Kod geçerli kaldı; sorunu giderip yeniden deneyebilirsiniz.");
                        btnDevral.Enabled = true;
                        btnSorgula.Enabled = true;
                        txtToken.Enabled = true;
                    }
                }
                catch (Exception ex)
                {
                    // A replay exception, already rolled back, or a network error ends up here,
                    // and the inputs are re-enabled.
                    Log("HATA: " + ex.Message);
                    btnDevral.Enabled = true;
                    btnSorgula.Enabled = true;
                    txtToken.Enabled = true;
                }
            }
        }
    }
}
