/*
 * A modal dialog that searches an online product catalog over a SOAP request and returns the
 * chosen catalog entry together with a selected code. Sec builds the form, shows it, and reads the
 * result back from the code combo and the selected list row. The search button runs AraAsync,
 * which sends either the barcode or the title and brand, parses the XML reply by local element
 * names, and fills the list and the status label. The dialog only closes with OK once both a row
 * and a code are selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// N11'in kendi kataloğunda ürün arar; seçilen katalog ürünü bağlanacak kodla birlikte döndürülür.
    /// </summary>
    internal sealed class KatalogSecici : Form
    {
        /// <summary>
        /// Returns null on cancel or when no row is selected; otherwise returns the selected code,
        /// the catalog id and the title from the second column.
        /// </summary>
        public static Tuple<string, long, string> Sec(IWin32Window sahip, Tuple<string, string> anahtar, List<string> kodlar, Dictionary<string, string> barkodlar, string urunAdi)
        {
            using (var f = new KatalogSecici(anahtar, kodlar, barkodlar, urunAdi))
            {
                if (f.ShowDialog(sahip) != DialogResult.OK || f._liste.SelectedItems.Count == 0)
                    return null;
                var secili = f._liste.SelectedItems[0];
                // Rows are only created in AraAsync, which stores the catalog id as a boxed long
                // in Tag, so this unboxing cast matches.
                return Tuple.Create(f._kod.SelectedItem as string, (long)secili.Tag, secili.SubItems[1].Text);
            }
        }

        private readonly Tuple<string, string> _anahtar;
        private readonly Dictionary<string, string> _barkodlar;
        /// <summary>
        /// One client is shared by every dialog instance; a request slower than 60 seconds throws,
        /// and AraAsync's catch reports it.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        private readonly ComboBox _kod = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
        private readonly TextBox _barkod = new TextBox { Width = 200 };
        private readonly TextBox _ad = new TextBox { Width = 320 };
        private readonly TextBox _marka = new TextBox { Width = 150 };
        private readonly Button _ara = new Button { Text = "Ara", AutoSize = true };
        private readonly ListView _liste = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        private readonly Label _bilgi = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 22, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft };

        private KatalogSecici(Tuple<string, string> anahtar, List<string> kodlar, Dictionary<string, string> barkodlar, string urunAdi)
        {
            _anahtar = anahtar;
            _barkodlar = barkodlar;
            Text = "N11 kataloğunda ara";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(900, 560);
            MinimumSize = new Size(640, 400);

            var ust = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6) };
            ust.Controls.Add(new Label { Text = "Bağlanacak kod:", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
            foreach (var k in kodlar)
                _kod.Items.Add(k);
            // Prefills the barcode from the code-to-barcode map; a code with no entry is used as
            // the barcode itself, so code "ABC" without a mapping fills "ABC".
            _kod.SelectedIndexChanged += (s, e) => { var k = _kod.SelectedItem as string ?? ""; _barkod.Text = _barkodlar.TryGetValue(k, out var b) ? b : k; };
            ust.Controls.Add(_kod);

            ust.Controls.Add(new Label { Text = "Barkod (GTIN):", AutoSize = true, Margin = new Padding(10, 7, 4, 0) });
            ust.Controls.Add(_barkod);
            ust.Controls.Add(new Label { Text = "Ürün adı:", AutoSize = true, Margin = new Padding(10, 7, 4, 0) });
            _ad.Text = urunAdi ?? "";
            ust.Controls.Add(_ad);
            ust.Controls.Add(new Label { Text = "Marka:", AutoSize = true, Margin = new Padding(10, 7, 4, 0) });
            ust.Controls.Add(_marka);
            // AraAsync catches its own exceptions, so nothing escapes this async handler.
            _ara.Click += async (s, e) => await AraAsync();
            ust.Controls.Add(_ara);

            _liste.Columns.Add("Katalog ID", 110);
            _liste.Columns.Add("Katalogdaki ürün", 470);
            _liste.Columns.Add("Kategori", 200);
            _liste.Columns.Add("Barkod", 120);

            _bilgi.Text = "  Barkod girilirse yalnız barkoda göre aranır (en güvenilir). Barkod boşsa ürün adı ve markayla aranır. Doğru ürünü seçip \"Bağla\"ya basın.";

            var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            var vazgec = new Button { Text = "Vazgeç", AutoSize = true, DialogResult = DialogResult.Cancel };
            var bagla = new Button { Text = "Bağla", AutoSize = true };
            // With no selected row or code the click does nothing and the dialog stays open, which
            // lets Sec rely on a non-null code when the result is OK.
            bagla.Click += (s, e) => { if (_liste.SelectedItems.Count > 0 && _kod.SelectedItem != null) DialogResult = DialogResult.OK; };
            _liste.DoubleClick += (s, e) => { if (_liste.SelectedItems.Count > 0 && _kod.SelectedItem != null) DialogResult = DialogResult.OK; };
            alt.Controls.Add(vazgec);
            alt.Controls.Add(bagla);
            CancelButton = vazgec;

            // The Fill list is added first so that it takes only the space left after the top and
            // bottom docked panels; ust is added after _bilgi so the status label sits below the
            // search bar.
            Controls.Add(_liste);
            Controls.Add(_bilgi);
            Controls.Add(ust);
            Controls.Add(alt);
            // Setting the index raises SelectedIndexChanged, which fills the barcode box for the
            // first code.
            if (_kod.Items.Count > 0) _kod.SelectedIndex = 0;
        }

        /// <summary>
        /// Escapes XML special characters, turning null into an empty string; every value put into
        /// the envelope goes through it.
        /// </summary>
        private static string X(string s) { return System.Security.SecurityElement.Escape(s ?? ""); }

        private async Task AraAsync()
        {
            var barkod = _barkod.Text.Trim();
            var ad = _ad.Text.Trim();
            var marka = _marka.Text.Trim();
            if (barkod.Length == 0 && ad.Length == 0) { _bilgi.Text = "  Barkod ya da ürün adı girin."; return; }
            // The button stays disabled until the finally block, which prevents overlapping
            // searches from clearing and filling the same list.
            _ara.Enabled = false;
            _bilgi.Text = "  N11 kataloğunda aranıyor...";
            _liste.Items.Clear();
            try
            {
                var sb = new StringBuilder();
                sb.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:sch=\"http://www.n11.com/ws/schemas\"><soapenv:Header/><soapenv:Body><sch:SearchCatalogRequest>");
                sb.Append("<auth><appKey>").Append(X(_anahtar.Item1)).Append("</appKey><appSecret>").Append(X(_anahtar.Item2)).Append("</appSecret></auth>");
                // A barcode takes precedence: title and brand are not sent at all when one is
                // entered.
                if (barkod.Length > 0)
                    sb.Append("<uscs>").Append(X(barkod)).Append("</uscs>");
                else
                {
                    sb.Append("<productTitles>").Append(X(ad)).Append("</productTitles>");
                    if (marka.Length > 0) sb.Append("<brandName>").Append(X(marka)).Append("</brandName>");
                }
                // Only page 0 is requested, so any further result pages are not shown.
                sb.Append("<currentPage>0</currentPage></sch:SearchCatalogRequest></soapenv:Body></soapenv:Envelope>");

                string yanit;
                using (var icerik = new StringContent(sb.ToString(), Encoding.UTF8, "text/xml"))
                {
                    icerik.Headers.Add("SOAPAction", "\"\"");
                    // The body is read whatever the HTTP status is, so a fault reply is still
                    // parsed; a reply that is not XML makes Parse throw and ends in the catch.
                    using (var r = await _http.PostAsync("https://api.n11.com/ws/catalogService/", icerik))
                        yanit = await r.Content.ReadAsStringAsync();
                }
                var doc = XDocument.Parse(yanit);
                // Looks only at direct children and compares local names, ignoring namespaces; a
                // missing child yields "".
                string Deger(XElement el, string yol) { var c = el.Elements().FirstOrDefault(e => e.Name.LocalName == yol); return c == null ? "" : c.Value; }
                // status and errorMessage are taken from their first occurrence anywhere in the
                // reply.
                var durum = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "status")?.Value ?? "";
                var hata = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "errorMessage")?.Value ?? "";
                int n = 0;
                foreach (var urun in doc.Descendants().Where(e => e.Name.LocalName == "product"))
                {
                    // Products whose catalogId is missing, non-numeric, zero or negative are
                    // skipped and not counted.
                    long cid; if (!long.TryParse(Deger(urun, "catalogId"), out cid) || cid <= 0) continue;
                    var satir = new ListViewItem(new[] { cid.ToString(), Deger(urun, "productTitle"), Deger(urun, "categoryName"), Deger(urun, "usc") }) { Tag = cid };
                    _liste.Items.Add(satir);
                    n++;
                }
                // With no rows, an error message "X" gives "…bulunamadı: X."; with no error
                // message and a status of "failure" it gives "… (failure)."; with status "success"
                // or none it ends with a plain period.
                _bilgi.Text = n > 0 ? "  " + n + " katalog ürünü bulundu. Doğru olanı seçip \"Bağla\"ya basın."
                                    : "  Katalogda eşleşen ürün bulunamadı" + (hata.Length > 0 ? ": " + hata : (durum.Length > 0 && durum != "success") ? " (" + durum + ")" : "") + ".";
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and XML parse failures all end up here, shown through
                // the exception message.
                _bilgi.Text = "  Arama yapılamadı: " + ex.Message;
            }
            finally
            {
                _ara.Enabled = true;
            }
        }
    }
}
