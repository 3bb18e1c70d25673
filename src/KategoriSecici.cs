/*
 * Shows a modal dialog for picking one Trendyol category from a list of id and name pairs supplied
 * by the caller. Each change to the search box refilters that in-memory list, keeping only names
 * that contain every typed word, and shows at most 500 matches. When the dialog opens, the entry
 * whose id equals the current value is preselected. Sec builds the form, shows it and returns the
 * chosen pair, or null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    // ---------- Trendyol kategori secici ----------
    internal sealed class KategoriSecici : Form
    {
        /// <summary>
        /// Full caller-supplied list; Doldur always filters this and never changes it.
        /// </summary>
        private readonly List<KeyValuePair<long, string>> _hepsi;
        private readonly TextBox _ara = new TextBox { Dock = DockStyle.Top };
        private readonly ListBox _liste = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly Label _bilgi = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 22, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft };

        /// <summary>
        /// The only constructor is private, so the form is built and shown through Sec.
        /// </summary>
        private KategoriSecici(List<KeyValuePair<long, string>> kategoriler, long mevcut)
        {
            _hepsi = kategoriler;
            Text = "Trendyol kategorisi seç";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(760, 560);
            MinimumSize = new Size(480, 360);

            _liste.DisplayMember = "Value";

            var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            var iptal = new Button { Text = "Vazgeç", AutoSize = true, DialogResult = DialogResult.Cancel };
            var tamam = new Button { Text = "Seç", AutoSize = true };
            // The button has no DialogResult of its own, so clicking it with nothing selected
            // leaves the dialog open.
            tamam.Click += (s, e) => { if (_liste.SelectedItem != null) DialogResult = DialogResult.OK; };
            _liste.DoubleClick += (s, e) => { if (_liste.SelectedItem != null) DialogResult = DialogResult.OK; };
            alt.Controls.Add(iptal);
            alt.Controls.Add(tamam);
            AcceptButton = tamam;
            CancelButton = iptal;

            // Refilters on every keystroke with no delay, which works because the filtering
            // happens in memory.
            _ara.TextChanged += (s, e) => Doldur();

            Controls.Add(_liste);
            Controls.Add(_bilgi);
            Controls.Add(_ara);
            Controls.Add(alt);

            Doldur();
            // This runs after the unfiltered fill, so it only finds the current id if that id is
            // among the first 500 entries.
            for (int i = 0; i < _liste.Items.Count; i++)
                if (((KeyValuePair<long, string>)_liste.Items[i]).Key == mevcut) { _liste.SelectedIndex = i; break; }

            Shown += (s, e) => _ara.Focus();
        }

        private void Doldur()
        {
            // Empty text yields no words, and All over no words is true, so every category passes.
            // With "ev tekstil", a name passes only if it contains both "ev" and "tekstil",
            // ignoring case.
            var kelimeler = (_ara.Text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var sonuc = _hepsi
                .Where(k => kelimeler.All(w => (k.Value ?? "").IndexOf(w, StringComparison.CurrentCultureIgnoreCase) >= 0))
                .Take(500).ToList();

            _liste.BeginUpdate();
            _liste.Items.Clear();
            foreach (var k in sonuc) _liste.Items.Add(k);
            _liste.EndUpdate();

            _bilgi.Text = "  Aramak için yazın (birden çok kelime olabilir). " + sonuc.Count + " kategori gösteriliyor" + (sonuc.Count == 500 ? " (ilk 500)" : "") + ".";
        }

        public static KeyValuePair<long, string>? Sec(IWin32Window sahip, List<KeyValuePair<long, string>> kategoriler, long mevcut)
        {
            using (var f = new KategoriSecici(kategoriler, mevcut))
                return f.ShowDialog(sahip) == DialogResult.OK && f._liste.SelectedItem != null
                    ? (KeyValuePair<long, string>?)f._liste.SelectedItem
                    : null;
        }
    }
}
