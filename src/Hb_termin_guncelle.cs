/*
 * Fills the store list from the server's unexpired-subscription response. On each click it
 * refreshes the chosen store's inventory through Ana_form and picks a lead time for each listing
 * by comparing its sale price to the threshold. It then sends only the listings whose lead time
 * would change. Per-SKU results are written into the matching grid row, and stop reasons and
 * errors go to the log box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Fiyata göre termin süresi: mağazanın Hepsiburada listesi okunur, fiyatı sınırın altındaki
    /// ilanlara bir termin, üstündekilere diğer termin verilir ve yalnız değişenler
    /// HbTerminGonderAsync ile gönderilir. Sonuç sütununda Hepsiburada'nın cevabı görünür.
    /// </summary>
    public class Hb_termin_guncelle : Form
    {
        /// <summary>
        /// One HttpClient is shared by every instance of this form.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        private readonly Ana_form _anaForm;
        /// <summary>
        /// FormattingEnabled is needed for the Format handler set in Load to be raised.
        /// </summary>
        private readonly ComboBox cmbMagaza = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, FormattingEnabled = true };
        /// <summary>
        /// The threshold accepts 0 to 1,000,000 with two decimals, and both day boxes accept whole
        /// days from 0 to 30.
        /// </summary>
        private readonly NumericUpDown nudSinir = new NumericUpDown { Maximum = 1000000, DecimalPlaces = 2, Value = 500, Width = 90 };
        private readonly NumericUpDown nudAltGun = new NumericUpDown { Maximum = 30, Value = 1, Width = 50 };
        private readonly NumericUpDown nudUstGun = new NumericUpDown { Maximum = 30, Value = 2, Width = 50 };
        private readonly Button btnGonder = new Button { Text = "Oku ve Gönder", AutoSize = true };
        private readonly DataGridView dgv = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        private readonly RichTextBox rtbLog = new RichTextBox { Dock = DockStyle.Bottom, Height = 120, ReadOnly = true };

        public Hb_termin_guncelle(Ana_form anaForm)
        {
            _anaForm = anaForm;
            Text = "Hepsiburada — Fiyata Göre Termin Süresi";
            Size = new Size(1000, 600);
            StartPosition = FormStartPosition.CenterScreen;
            var ust = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
            ust.Controls.AddRange(new Control[] {
                new Label { Text = "Mağaza:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, cmbMagaza,
                new Label { Text = "Fiyat sınırı:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, nudSinir,
                new Label { Text = "Altı (gün):", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, nudAltGun,
                new Label { Text = "Üstü (gün):", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, nudUstGun,
                btnGonder });
            // Each column's name equals its header, which lets results be written to the Sonuç
            // cell by name later.
            foreach (string s in new[] { "SKU", "Fiyat", "Mevcut Termin", "Yeni Termin", "Sonuç" }) dgv.Columns.Add(s, s);
            Controls.Add(dgv);
            Controls.Add(rtbLog);
            // Docking is laid out starting from the last added control, so the top panel and the
            // log take their edges first and the grid fills what remains.
            Controls.Add(ust);
            btnGonder.Click += async (s, e) => await GonderAsync();
            Load += async (s, e) =>
            {
                try
                {
                    JObject j = JObject.Parse(await new HepsiburadaMagazaManager(_http).FetchNonExpiredHepsiburadaMagazaDetailsAsync());
                    // Without success = true or a magazalar array the loop runs over an empty
                    // array; each store is kept as a three-item array of name, id and service key.
                    foreach (JToken m in (j["success"]?.Value<bool>() == true ? j["magazalar"] as JArray : null) ?? new JArray())
                        cmbMagaza.Items.Add(new[] { m["magaza_adi"]?.ToString(), m["magaza_id"]?.ToString(), m["servis_anahtari"]?.ToString() });
                    // Displays an item as name plus id, e.g. {"X", "42", key} shows "X (42)".
                    cmbMagaza.Format += (o, a) => a.Value = ((string[])a.ListItem)[0] + " (" + ((string[])a.ListItem)[1] + ")";
                    if (cmbMagaza.Items.Count > 0) cmbMagaza.SelectedIndex = 0;
                    else rtbLog.AppendText("[UYARI] Aboneliği devam eden Hepsiburada mağazası bulunamadı.\n");
                }
                catch (Exception ex) { rtbLog.AppendText("[HATA] Mağazalar yüklenemedi: " + ex.Message + "\n"); }
            };
        }

        private async System.Threading.Tasks.Task GonderAsync()
        {
            // With no store selected the click does nothing and the button stays enabled.
            if (!(cmbMagaza.SelectedItem is string[] m)) return;
            btnGonder.Enabled = false;
            try
            {
                await _anaForm.HbEnvanteriCekAsync(m[0], m[1], m[2], rtbLog, CancellationToken.None);
                var liste = new List<KeyValuePair<string, int>>();
                dgv.Rows.Clear();
                var satirlar = new Dictionary<string, DataGridViewRow>(StringComparer.OrdinalIgnoreCase);
                // The local inventory is keyed by store name and id, e.g. "[X, 42]", and is read
                // after HbEnvanteriCekAsync has refreshed it.
                foreach (var s in HepsiburadaEsitlemeDb.EnvanterSozlugu("[" + m[0] + ", " + m[1] + "]").Values)
                {
                    if (!s.SatisFiyati.HasValue || string.IsNullOrWhiteSpace(s.HbSku)) continue;
                    // Prices strictly below the threshold get the lower value: with the defaults,
                    // 499.99 gives 1 day and 500 gives 2.
                    int gun = (int)(s.SatisFiyati.Value < nudSinir.Value ? nudAltGun.Value : nudUstGun.Value);
                    if (s.TerminSuresi == gun) continue;
                    liste.Add(new KeyValuePair<string, int>(s.HbSku, gun));
                    // If two entries share an SKU, both are queued, but only the later grid row is
                    // kept to receive the result.
                    satirlar[s.HbSku] = dgv.Rows[dgv.Rows.Add(s.Sku, s.SatisFiyati, s.TerminSuresi, gun, "")];
                }
                // Returning here still runs finally, which re-enables the button.
                if (liste.Count == 0) { rtbLog.AppendText("Termin süresi değişecek ilan yok.\n"); return; }
                var sonuc = await _anaForm.HbTerminGonderAsync(m[0], m[1], m[2], liste, rtbLog,
                    new Progress<string>(p => rtbLog.AppendText(p + "\n")), CancellationToken.None);
                // Results with no SKU, or with an SKU not in the grid, are skipped; a failure
                // shows Durum and Mesaj, trimmed when either is empty.
                foreach (var r in sonuc.Sonuclar)
                    if (r.Sku != null && satirlar.TryGetValue(r.Sku, out var satir))
                        satir.Cells["Sonuç"].Value = r.Basarili ? "Güncellendi" : (r.Durum + " " + r.Mesaj).Trim();
                // Rows that got no result before a stop keep an empty Sonuç cell.
                if (!string.IsNullOrEmpty(sonuc.Durduruldu)) rtbLog.AppendText("[DURDU] " + sonuc.Durduruldu + "\n");
            }
            catch (Exception ex) { rtbLog.AppendText("[HATA] " + ex.Message + "\n"); }
            finally { btnGonder.Enabled = true; }
        }
    }
}
