/*
 * Lets the user re-enter and re-check marketplace API credentials for a store row whose status
 * cell reads "Pasif". GuncelleKolonuKur adds a button column to a grid and wires its events once
 * per grid. A click opens a modal dialog built by GuncelleTiklandiAsync, with one text box per
 * ApiAlan. The caller's validator is awaited first, and only when it passes does
 * MerkezeGuncelleAsync post the values to the central endpoint. After the central write succeeds,
 * the row's cells are updated and the row is marked Aktif.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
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
    /// Pasif API'li mağazalar için tek tuşlu "API Bilgilerini Güncelle" akışı. Buton, satırdaki
    /// o anki bilgilerle dolan küçük bir diyalog açar. Kullanıcı yeni bilgileri girip Kaydet'e
    /// basınca ÖNCE verilen doğrulayıcıdan geçer; geçerse bilgiler merkez endpoint'ine yazılır
    /// ve istemci grid hücrelerini Aktif yapar. Doğrulanamayan bilgi kaydedilmez.
    /// </summary>
    public static class MagazaApiGuncelleServisi
    {
        /// <summary>
        /// Central endpoint that receives the verified fields as a JSON POST; only
        /// MerkezeGuncelleAsync uses it.
        /// </summary>
        private const string GuncelleUrl =
            "https://www.privafen.com/opencart_pazaryeri_entegrasyonu/magaza_api_guncelle.php";
        /// <summary>
        /// One HttpClient shared by every save. A request that runs past 40 seconds throws, and
        /// MerkezeGuncelleAsync turns that into a failure tuple.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(40) };

        /// <summary>Bir merkez alanının (ör. supplier_id) grid'deki kaynak kolonu, etiketi.</summary>
        public sealed class ApiAlan
        {
            public string MerkezKolon;   // merkeze giden alan adı
            /// <summary>
            /// A null GridKolon also means the value is never written back to the grid after a
            /// successful save.
            /// </summary>
            public string GridKolon;     // grid'deki hücre kolonu (null = boş başlar)
            public string Etiket;        // dialogda görünen isim
        }

        /// <summary>
        /// Grids that already have the click handler. A second setup call for the same grid returns
        /// before subscribing again, so the platform, fields and validator from the first call stay
        /// in effect. Access is locked, and the Disposed handler removes the entry.
        /// </summary>
        private static readonly HashSet<DataGridView> _kurulanlar = new HashSet<DataGridView>();

        /// <summary>Grid'e "API Güncelle" butonu kolonu kurar. Pasif satırlarda buton
        /// "API Güncelle"; diğer satırlarda "—". Her kurulum birlikte verilen pazaryerine özel
        /// alanlar ve doğrulayıcı ile çalışır.</summary>
        public static void GuncelleKolonuKur(
            DataGridView grid,
            string platform,                       // merkez pazaryeri kodu
            string adiKolon,                       // grid'deki mağaza adı kolonu
            string idKolon,                        // grid'deki mağaza ID kolonu
            ApiAlan[] alanlar,                     // pazaryerine özel API alanları
            Func<Func<string, string>, Dictionary<string, string>, Task<Tuple<bool, string>>> dogrulayici)
        {
            if (grid == null) return;

            // The column's presence is the guard here, so the label handlers below are attached
            // only when the column is first created.
            if (!grid.Columns.Contains("api_guncelle"))
            {
                // With UseColumnTextForButtonValue off, each cell's own Value is the button text,
                // and dugmeYaz sets that value per row.
                var col = new DataGridViewButtonColumn { Name = "api_guncelle", HeaderText = "", UseColumnTextForButtonValue = false, Width = 95, SortMode = DataGridViewColumnSortMode.NotSortable };
                grid.Columns.Add(col);

                // Labels one row from its api_kontrol cell. "pasif" in any letter case gives "API
                // Güncelle". "Aktif", an empty value or a missing api_kontrol column gives "—".
                Action<DataGridViewRow> dugmeYaz = r =>
                {
                    if (r.IsNewRow) return;
                    string k = grid.Columns.Contains("api_kontrol") ? (r.Cells["api_kontrol"]?.Value?.ToString() ?? "") : "";
                    r.Cells["api_guncelle"].Value = string.Equals(k, "Pasif", StringComparison.OrdinalIgnoreCase) ? "API Güncelle" : "—";
                };
                // Labels rows added after setup; the index check skips any index outside the
                // current row range.
                grid.RowsAdded += (s, ra) =>
                {
                    for (int i = ra.RowIndex; i < ra.RowIndex + ra.RowCount; i++)
                        if (i >= 0 && i < grid.Rows.Count) dugmeYaz(grid.Rows[i]);
                };
                // Relabels a row whenever its api_kontrol value changes, including when a
                // successful save later sets it to "Aktif".
                grid.CellValueChanged += (s, e2) =>
                {
                    if (e2.RowIndex < 0 || e2.ColumnIndex < 0) return;
                    if (grid.Columns[e2.ColumnIndex].Name != "api_kontrol") return;
                    dugmeYaz(grid.Rows[e2.RowIndex]);
                };
                // Rows already present at setup get their label here, because RowsAdded does not
                // fire for them.
                foreach (DataGridViewRow r in grid.Rows) dugmeYaz(r);
            }

            lock (_kurulanlar)
            {
                if (_kurulanlar.Contains(grid)) return;
                _kurulanlar.Add(grid);
                grid.Disposed += (a, b) => { lock (_kurulanlar) _kurulanlar.Remove(grid); };
            }

            // The handler is async, so an exception thrown by the click flow is caught here and
            // shown as a message box.
            grid.CellContentClick += async (s, e) =>
            {
                try
                {
                    await GuncelleTiklandiAsync(grid, e, platform, adiKolon, idKolon, alanlar, dogrulayici);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("API güncelleme sırasında beklenmeyen hata: " + ex.Message,
                        "API Güncelle", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
            };
        }

        /// <summary>
        /// Filters the click and works out the store's name and ID. It then builds a dialog that
        /// grows with the number of fields and runs the validate-then-save flow from the dialog's
        /// save button.
        /// </summary>
        private static async Task GuncelleTiklandiAsync(
            DataGridView grid, DataGridViewCellEventArgs e,
            string platform, string adiKolon, string idKolon,
            ApiAlan[] alanlar, Func<Func<string, string>, Dictionary<string, string>, Task<Tuple<bool, string>>> dogrulayici)
        {
            // Header-row and row-header clicks report -1 and are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (grid.Columns[e.ColumnIndex].Name != "api_guncelle") return;
            var satir = grid.Rows[e.RowIndex];
            string dugmeYazi = satir.Cells["api_guncelle"]?.Value?.ToString() ?? "";
            // Eligibility is decided by the button text, not by api_kontrol, so clicking a "—"
            // cell only shows the information message.
            if (dugmeYazi != "API Güncelle")
            {
                MessageBox.Show("Bu mağazanın API'si zaten AKTİF; güncelleme yalnız Pasif mağazalar için açıktır.",
                    "API Güncelle", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Reads a trimmed cell value from the clicked row, giving "" for a missing column or a
            // null value. It is also passed to the validator so it can read other cells of the
            // same row.
            Func<string, string> hucre = kolonAdi =>
                grid.Columns.Contains(kolonAdi) ? (satir.Cells[kolonAdi]?.Value?.ToString()?.Trim() ?? "") : "";
            string adi = hucre(adiKolon);
            string id = hucre(idKolon);
            // Fallbacks: when both values are empty, nothing happens. With name "" and ID "123",
            // the name becomes "123". With ID "-", the ID takes the name.
            if (adi == "" && id == "") return;
            if (adi == "") adi = id;
            if (id == "" || id == "-") id = adi;

            // The height adds 58 px per field; with 3 fields it is 190 + 174 = 364.
            using (var f = new Form
            {
                Text = "API Güncelle - " + platform,
                Size = new Size(520, 190 + alanlar.Length * 58),
                StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = false, MaximizeBox = false,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                BackColor = Color.White
            })
            {
                f.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 6, BackColor = Color.SteelBlue });
                f.Controls.Add(new Label
                {
                    Text = "Mağaza: " + adi + "  (" + id + ")",
                    Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                    Location = new Point(18, 18), AutoSize = true
                });
                f.Controls.Add(new Label
                {
                    Text = "Yeni API bilgilerini girin; kaydetmeden önce canlı doğrulanır.",
                    Font = new Font("Segoe UI", 9F), ForeColor = Color.DimGray,
                    Location = new Point(19, 44), AutoSize = true
                });

                // Text boxes keyed by MerkezKolon; those keys become the validator's dictionary
                // keys and the central "alanlar" keys.
                var kutular = new Dictionary<string, TextBox>();
                // Layout cursor: each field puts its label at y and its box at y + 20, then moves
                // y down 58 px.
                int y = 76;
                foreach (var alan in alanlar)
                {
                    f.Controls.Add(new Label
                    {
                        Text = alan.Etiket + ":", Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                        Location = new Point(19, y), AutoSize = true
                    });
                    var tb = new TextBox
                    {
                        Location = new Point(20, y + 20), Size = new Size(465, 24), Font = new Font("Consolas", 9.5F),
                        Text = alan.GridKolon != null ? hucre(alan.GridKolon) : ""
                    };
                    f.Controls.Add(tb);
                    kutular[alan.MerkezKolon] = tb;
                    y += 58;
                }

                // Setting CancelButton lets Esc close the dialog with Cancel.
                var btnVazgec = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, Location = new Point(236, y + 10), Size = new Size(110, 32) };
                f.Controls.Add(btnVazgec); f.CancelButton = btnVazgec;
                var btnKaydet = new Button
                {
                    Text = "Doğrula ve Kaydet", BackColor = Color.SteelBlue, ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat, Location = new Point(354, y + 10), Size = new Size(132, 32)
                };
                f.Controls.Add(btnKaydet);

                btnKaydet.Click += async (s2, e2) =>
                {
                    var yeni = new Dictionary<string, string>();
                    foreach (var kv in kutular)
                    {
                        string d = kv.Value.Text.Trim();
                        // Any blank field stops the save before validation, so nothing is sent.
                        if (d == "")
                        {
                            MessageBox.Show(f, "Tüm alanlar doldurulmalı.", "API Güncelle", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        yeni[kv.Key] = d;
                    }

                    // Both buttons stay disabled while awaiting, so a second click cannot start a
                    // parallel validation or save.
                    btnKaydet.Enabled = false; btnVazgec.Enabled = false;
                    string eskiMetin = btnKaydet.Text;
                    btnKaydet.Text = "Doğrulanıyor...";
                    try
                    {
                        // 1) Önce pazaryerinin kendi doğrulamasından geçmeden KAYDETME YOK.
                        Tuple<bool, string> d;
                        // A throwing validator is treated as a failed validation, and its message
                        // is shown to the user.
                        try { d = await dogrulayici(hucre, yeni); }
                        catch (Exception ex) { d = Tuple.Create(false, ex.Message); }
                        if (!d.Item1)
                        {
                            // The dialog is used as the message owner only while it still exists.
                            MessageBox.Show(f.IsDisposed ? null : f, "API doğrulanamadı; bilgiler KAYDEDİLMEDİ.\n\n" +
                                (string.IsNullOrWhiteSpace(d.Item2) ? "Pazaryeri anahtarları kabul etmedi." : d.Item2),
                                "API Güncelle", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        // 2) Doğrulandı → merkeze yaz
                        btnKaydet.Text = "Kaydediliyor...";
                        // The central save is reached only after the validator returned true.
                        var k = await MerkezeGuncelleAsync(platform, adi, id, yeni);
                        if (!k.Item1)
                        {
                            MessageBox.Show(f.IsDisposed ? null : f, "API doğrulandı ancak merkeze kaydedilemedi:\n" + k.Item2 + "\n\nYeniden deneyin.",
                                "API Güncelle", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        // Grid cells change only after the central save reports success. Fields
                        // with no grid column are skipped.
                        foreach (var alan in alanlar)
                            if (alan.GridKolon != null && grid.Columns.Contains(alan.GridKolon))
                                satir.Cells[alan.GridKolon].Value = yeni[alan.MerkezKolon];
                        if (grid.Columns.Contains("api_kontrol"))
                            satir.Cells["api_kontrol"].Value = "Aktif";
                        satir.DefaultCellStyle.BackColor = Color.LightGreen;
                        // Set directly as well, because without an api_kontrol column no
                        // CellValueChanged relabel happens.
                        satir.Cells["api_guncelle"].Value = "—";
                        MessageBox.Show(f.IsDisposed ? null : f, "API bilgileri doğrulandı ve güncellendi. Mağaza yeniden AKTİF.",
                            "API Güncelle", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // Setting OK and closing ends ShowDialog, and the using block then
                        // disposes the form.
                        f.DialogResult = DialogResult.OK;
                        f.Close();
                    }
                    finally
                    {
                        // Runs after every return above, so a failed step leaves the buttons
                        // usable for a retry.
                        if (!f.IsDisposed)
                        {
                            btnKaydet.Enabled = true; btnVazgec.Enabled = true; btnKaydet.Text = eskiMetin;
                        }
                    }
                };
                // The modal loop keeps processing messages, so the awaited save button handler
                // continues inside it.
                f.ShowDialog();
            }
        }

        /// <summary>
        /// Posts {"pazaryeri", "magaza_id", "magaza_adi", "alanlar": {MerkezKolon: value}} with the
        /// bearer token from GlobalSettings.Token. It returns (success, message) and turns every
        /// exception inside into a failure tuple.
        /// </summary>
        private static async Task<Tuple<bool, string>> MerkezeGuncelleAsync(
            string platform, string adi, string id, Dictionary<string, string> alanlar)
        {
            try
            {
                var alanJ = new JObject();
                // For example, {"supplier_id":"123"} becomes alanlar.supplier_id = "123".
                foreach (var kv in alanlar) alanJ[kv.Key] = kv.Value;
                var govde = new JObject
                {
                    ["pazaryeri"] = platform, ["magaza_id"] = id, ["magaza_adi"] = adi, ["alanlar"] = alanJ
                };

                using (var istek = new HttpRequestMessage(HttpMethod.Post, GuncelleUrl))
                {
                    istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                    istek.Content = new StringContent(govde.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    using (var cevap = await _http.SendAsync(istek))
                    {
                        string cevapText = await cevap.Content.ReadAsStringAsync();
                        JObject r;
                        // The HTTP status itself is not checked; the JSON body decides. A body
                        // that does not parse, such as an HTML page returned with 500, yields a
                        // failure that cites "(HTTP 500)".
                        try { r = JObject.Parse(cevapText); }
                        catch
                        {
                            return Tuple.Create(false, "Sunucu beklenmeyen yanıt döndürdü (HTTP " + (int)cevap.StatusCode + ").");
                        }
                        // A missing "success" field counts as failure. The server's "message" is
                        // used when present; otherwise the message is "" on success or "Bilinmeyen
                        // hata." on failure.
                        bool success = r["success"]?.Value<bool>() == true;
                        return Tuple.Create(success, r["message"]?.ToString() ?? (success ? "" : "Bilinmeyen hata."));
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers connection errors, the 40-second timeout and any other exception raised
                // while building, sending or reading.
                return Tuple.Create(false, "Merkeze ulaşılamadı: " + ex.Message);
            }
        }
    }
}
