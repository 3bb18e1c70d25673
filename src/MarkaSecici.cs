/*
 * Shows a modal dialog that searches Trendyol's brand catalogue by name over HTTP and lets the
 * user pick one brand. Typing restarts a 450 ms timer, so a search runs only after a pause, and
 * the search needs at least 2 characters. Each search takes a sequence number, and a response is
 * dropped if a newer search has started or the form is gone. List entries show the brand id after
 * the name, and Sec strips that suffix before returning the chosen id and name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    // ---------- Trendyol kendi marka kataloğu seçici ----------
    internal sealed class MarkaSecici : Form
    {
        /// <summary>
        /// Static, so all instances share one client; each request times out after 30 seconds.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Sequence number of the latest search, used to discard late responses.
        /// </summary>
        private int _aramaNo;
        private readonly TextBox _ara = new TextBox { Dock = DockStyle.Top };
        private readonly ListBox _liste = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly Label _bilgi = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 22, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft };
        /// <summary>
        /// Resolves to the Windows Forms timer, so Tick and the awaited code after it run on the UI
        /// thread.
        /// </summary>
        private readonly Timer _gecikme = new Timer { Interval = 450 };

        private MarkaSecici()
        {
            Text = "Trendyol markası seç";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(560, 480);
            MinimumSize = new Size(420, 320);
            _liste.DisplayMember = "Value";
            _bilgi.Text = "  Marka adını yazın (en az 2 harf); Trendyol'un marka listesinde aranır.";

            var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            var iptal = new Button { Text = "Vazgeç", AutoSize = true, DialogResult = DialogResult.Cancel };
            var tamam = new Button { Text = "Seç", AutoSize = true };
            tamam.Click += (s, e) => { if (_liste.SelectedItem is KeyValuePair<long, string>) DialogResult = DialogResult.OK; };
            _liste.DoubleClick += (s, e) => { if (_liste.SelectedItem is KeyValuePair<long, string>) DialogResult = DialogResult.OK; };
            alt.Controls.Add(iptal); alt.Controls.Add(tamam);
            AcceptButton = tamam; CancelButton = iptal;

            // Stopping first makes each pause in typing fire a single search.
            _gecikme.Tick += async (s, e) => { _gecikme.Stop(); await AraAsync(); };
            // Restarting resets the 450 ms wait, so typing "ab" and then "c" within that time
            // gives one search, for "abc".
            _ara.TextChanged += (s, e) => { _gecikme.Stop(); _gecikme.Start(); };
            Controls.Add(_liste); Controls.Add(_bilgi); Controls.Add(_ara); Controls.Add(alt);
            Shown += (s, e) => _ara.Focus();
            FormClosed += (s, e) => _gecikme.Dispose();
        }

        private async System.Threading.Tasks.Task AraAsync()
        {
            var adı = (_ara.Text ?? "").Trim();
            // Short input returns without clearing the list or the message.
            if (adı.Length < 2) return;
            int no = ++_aramaNo;
            _bilgi.Text = "  Aranıyor: " + adı + " ...";
            try
            {
                string json;
                using (var resp = await _http.GetAsync("https://apigw.trendyol.com/integration/product/brands/by-name?name=" + Uri.EscapeDataString(adı)))
                {
                    json = await resp.Content.ReadAsStringAsync();
                    // A non-success status becomes an exception holding the code and the body as
                    // passed through PazaryeriHataMetni.Sadelestir, and the catch below shows it.
                    if (!resp.IsSuccessStatusCode) throw new Exception("HTTP " + (int)resp.StatusCode + " " + PazaryeriHataMetni.Sadelestir(json));
                }
                // A newer search or a closed form makes this reply stale, so it is ignored.
                if (no != _aramaNo || IsDisposed) return;
                var kok = JToken.Parse(json);
                // Accepts either a top-level array or an object with a "brands" array; otherwise
                // the list ends up empty.
                var markalar = kok as JArray ?? kok["brands"] as JArray ?? new JArray();
                _liste.BeginUpdate();
                _liste.Items.Clear();
                foreach (var m in markalar)
                {
                    long id;
                    var ad = m["name"]?.ToString();
                    // Entries without a numeric id above zero or a non-blank name are skipped. For
                    // example, id 123 named "X" is shown as "X  (id 123)".
                    if (long.TryParse(m["id"]?.ToString(), out id) && id > 0 && !string.IsNullOrWhiteSpace(ad))
                        _liste.Items.Add(new KeyValuePair<long, string>(id, ad + "  (id " + id + ")"));
                }
                _liste.EndUpdate();
                _bilgi.Text = "  " + _liste.Items.Count + " marka bulundu.";
            }
            catch (Exception ex) { if (no == _aramaNo && !IsDisposed) _bilgi.Text = "  Arama yapılamadı: " + ex.Message; }
        }

        public static KeyValuePair<long, string>? Sec(IWin32Window sahip)
        {
            using (var f = new MarkaSecici())
            {
                if (f.ShowDialog(sahip) != DialogResult.OK || !(f._liste.SelectedItem is KeyValuePair<long, string>)) return null;
                var secilen = (KeyValuePair<long, string>)f._liste.SelectedItem;
                var metin = secilen.Value;
                // Removes the appended id suffix, so "X  (id 123)" returns "X". If no suffix is
                // found, the text is returned unchanged.
                var son = metin.LastIndexOf("  (id ", StringComparison.Ordinal);
                return new KeyValuePair<long, string>(secilen.Key, son > 0 ? metin.Substring(0, son) : metin);
            }
        }
    }
}
