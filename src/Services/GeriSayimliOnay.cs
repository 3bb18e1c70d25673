/*
 * Builds and shows a modal confirmation dialog entirely in code: an accent strip, two headings, a
 * read-only body text, an optional checkbox and a row with confirm and cancel buttons. The confirm
 * button starts disabled. A one-second timer counts down a shared counter, and the durumuUygula
 * delegate recomputes the button's caption and enabled state from that counter and the checkbox.
 * Both the timer tick and checkbox changes call it, so the button unlocks only when the countdown
 * is over and the box, if shown, is ticked. The method returns true only when that button is
 * clicked; Escape, Enter, cancel or closing the window give false.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public static class GeriSayimliOnay
    {
        /// <summary>
        /// true → toplu silme uyarısı gibi iri ve kasıtlı onaylar.
        /// Sayaç butonu devre dışı bırakır; geri sayım bitmeden onaylanamaz.
        /// </summary>
        public static bool Goster(IWin32Window sahip, string pencereBaslik, string ustBaslik,
            string altBaslik, string govde, string kutuMetni, string onayMetni, string vazgecMetni,
            int saniye, Color vurgu, int genislik = 680, int yukseklik = 540)
        {
            using (var f = new Form())
            {
                f.Text = pencereBaslik;
                // Without an owner the dialog centres on the screen, and ShowDialog is also called
                // without an owner.
                f.StartPosition = sahip != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.ShowInTaskbar = false;
                // Uzun metinler için kullanıcı pencereyi büyütebilir
                f.FormBorderStyle = FormBorderStyle.Sizable;
                f.BackColor = Color.White;
                f.Font = new Font("Segoe UI", 9.5f);
                f.AutoScaleMode = AutoScaleMode.Font;
                f.Size = new Size(genislik, yukseklik);
                f.MinimumSize = new Size(460, 380);
                // TopMost keeps the dialog above other windows, including ones from other
                // applications.
                f.TopMost = true;

                // This panel is added to the form after ana. WinForms docks the last-added control
                // first, so the strip takes the full top edge and ana fills the space below it.
                var rengi = new Panel { Dock = DockStyle.Top, Height = 8, BackColor = vurgu };

                var ana = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 5,
                    Padding = new Padding(20, 14, 20, 12)
                };
                ana.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                // Only the body row uses a percentage height, so it absorbs all extra height when
                // the window is resized. The heading, checkbox and button rows keep their natural
                // size.
                ana.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                var lblUst = new Label
                {
                    Text = ustBaslik,
                    Font = new Font("Segoe UI", 15, FontStyle.Bold),
                    ForeColor = vurgu,
                    AutoSize = true,
                    Margin = new Padding(0, 0, 0, 6)
                };

                var lblAlt = new Label
                {
                    Text = altBaslik,
                    Font = new Font("Segoe UI", 11, FontStyle.Bold),
                    AutoSize = true,
                    Margin = new Padding(0, 0, 0, 10)
                };

                var tbGovde = new TextBox
                {
                    // Satır sonları Windows biçimine (CRLF) normalize edilir
                    Text = (govde ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
                    Multiline = true,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.None,
                    BackColor = Color.White,
                    ScrollBars = ScrollBars.Vertical,
                    Dock = DockStyle.Fill,
                    TabStop = false,
                    Font = new Font("Segoe UI", 10f),
                    Margin = new Padding(0, 0, 0, 8)
                };

                // Hidden when kutuMetni is null or empty. In that case durumuUygula does not
                // require it to be checked.
                var chk = new CheckBox
                {
                    // Uzun metin WordBreak ile satırlara bölünür; boyutu aşağıda hesaplanır
                    Text = kutuMetni ?? "",
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    AutoSize = true,
                    CheckAlign = ContentAlignment.TopLeft,
                    TextAlign = ContentAlignment.TopLeft,
                    Visible = !string.IsNullOrEmpty(kutuMetni),
                    Margin = new Padding(2, 2, 0, 10)
                };

                // RightToLeft flow places the first-added control, the confirm button, at the
                // right edge, with cancel to its left.
                var satir = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = true,
                    Margin = new Padding(0)
                };

                // The caption carries the starting count, for example "Delete (5)". It stays
                // disabled until durumuUygula enables it.
                var butonu = new Button
                {
                    Text = onayMetni + $" ({saniye})",
                    Enabled = false,
                    BackColor = vurgu,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Padding = new Padding(14, 6, 14, 6),
                    Margin = new Padding(8, 0, 0, 0)
                };
                butonu.FlatAppearance.BorderSize = 0;

                var butonuIptal = new Button
                {
                    Text = vazgecMetni,
                    DialogResult = DialogResult.Cancel,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Padding = new Padding(14, 6, 14, 6),
                    Margin = new Padding(8, 0, 0, 0)
                };

                satir.Controls.Add(butonu);
                satir.Controls.Add(butonuIptal);

                ana.Controls.Add(lblUst, 0, 0);
                ana.Controls.Add(lblAlt, 0, 1);
                ana.Controls.Add(tbGovde, 0, 2);
                ana.Controls.Add(chk, 0, 3);
                ana.Controls.Add(satir, 0, 4);

                f.Controls.Add(ana);
                f.Controls.Add(rengi);
                f.CancelButton = butonuIptal;
                // Enter'a basıldığında varsayılan olarak Vazgeç çalışır
                f.AcceptButton = butonuIptal;

                // Etiketlerin ve kutu metninin genişliği panelin o anki boyutuna göre ayarlanır
                Action genislikHesapla = () =>
                {
                    // Usable width inside the padding: with a client width of 640 and horizontal
                    // padding 40, g is 596. The floor of 200 keeps very narrow layouts from
                    // collapsing.
                    int g = Math.Max(200, ana.ClientSize.Width - ana.Padding.Horizontal - 4);
                    lblUst.MaximumSize = new Size(g, 0);
                    lblAlt.MaximumSize = new Size(g, 0);
                    int wrap = Math.Max(120, g - 4);
                    // Subtracts the check glyph width plus a gap, so the text is measured at the
                    // width it actually wraps to beside the box.
                    int textW = wrap - SystemInformation.MenuCheckSize.Width - 8;
                    Size B = TextRenderer.MeasureText(chk.Text, chk.Font,
                        new Size(textW, 0), TextFormatFlags.WordBreak);
                    // AutoSize is switched off so the measured multi-line height is kept.
                    // Autosizing would lay the text out on a single line.
                    chk.AutoSize = false;
                    chk.Size = new Size(wrap, Math.Max(B.Height, chk.Font.Height) + 6);
                };
                // Recomputed on every resize so headings and checkbox text rewrap to the new
                // width.
                ana.SizeChanged += (s, e) => genislikHesapla();

                bool kutuVar = !string.IsNullOrEmpty(kutuMetni);
                // Negative seconds are clamped to 0. With 0, the button is enabled at once unless
                // the checkbox still needs ticking.
                int kalan = Math.Max(0, saniye);
                var sayac = new Timer { Interval = 1000 };

                Action durumuUygula = () =>
                {
                    butonu.Text = (kalan > 0 ? onayMetni + $" ({kalan})" : onayMetni);
                    // Example: kalan is 0 and a checkbox exists but is unticked, so the button
                    // stays disabled until it is ticked. Unticking disables it again.
                    butonu.Enabled = kalan <= 0 && (!kutuVar || chk.Checked);
                };

                sayac.Tick += (s, e) =>
                {
                    kalan--;
                    // The timer stops at zero so later ticks cannot push kalan below zero. The
                    // final call then shows the caption without a count.
                    if (kalan <= 0) { sayac.Stop(); }
                    durumuUygula();
                };

                chk.CheckedChanged += (s, e) => durumuUygula();
                butonu.Click += (s, e) =>
                {
                    f.DialogResult = DialogResult.OK;
                    f.Close();
                };

                // Layout, initial state and the countdown start only once the form is visible, so
                // the full delay runs while the user can see the dialog.
                f.Shown += (s, e) =>
                {
                    genislikHesapla();
                    durumuUygula();
                    // Focus goes to cancel, matching AcceptButton, so an accidental Enter
                    // dismisses the dialog rather than confirming.
                    butonuIptal.Focus();

                    if (kalan > 0) { sayac.Start(); }
                    // Any failure to play the system sound is ignored so it cannot block the
                    // dialog.
                    try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
                };
                // The timer is not a child control, so it is stopped and disposed here rather than
                // with the form.
                f.FormClosed += (s, e) => { sayac.Stop(); sayac.Dispose(); };

                // Only the confirm button's Click handler sets DialogResult.OK. Every other way of
                // closing yields Cancel or None, and so returns false.
                return (sahip != null ? f.ShowDialog(sahip) : f.ShowDialog()) == DialogResult.OK;
            }
        }
    }
}
