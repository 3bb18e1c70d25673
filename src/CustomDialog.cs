/*
 * Asks a yes, no or cancel question and returns the choice as the form's DialogResult. When
 * "Tümüne uygula" is checked, the choice is also kept in DialogResultAll so the caller can reuse
 * it for later questions.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Evet / Hayır / İptal soran pencere; "Tümüne uygula" işaretlenirse seçilen cevap
    /// DialogResultAll ile sonraki benzer sorular için de verilir (işaretsizse None).
    /// </summary>
    public class CustomDialog : Form
    {
        private readonly CheckBox chkTumu = new CheckBox { Text = "Tümüne uygula", AutoSize = true, Location = new Point(12, 70) };

        public DialogResult DialogResultAll { get; private set; } = DialogResult.None;

        public CustomDialog(string mesaj, string baslik)
        {
            Text = baslik;
            ClientSize = new Size(460, 140);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            Controls.Add(new Label { Text = mesaj, Location = new Point(12, 12), Size = new Size(436, 50) });
            Controls.Add(chkTumu);
            // The buttons sit at x 200, 282 and 364, in the order Evet, Hayır, İptal.
            int x = 200;
            foreach (var (metin, sonuc) in new[] { ("Evet", DialogResult.Yes), ("Hayır", DialogResult.No), ("İptal", DialogResult.Cancel) })
            {
                var b = new Button { Text = metin, DialogResult = sonuc, Location = new Point(x, 100), Width = 75 };
                // Cancel never sets a value for all questions, and an unchecked box resets the
                // value to None.
                b.Click += (s, e) => DialogResultAll = chkTumu.Checked && sonuc != DialogResult.Cancel ? sonuc : DialogResult.None;
                Controls.Add(b);
                x += 82;
            }
            // İptal is added last, so this makes Esc close the dialog with Cancel.
            CancelButton = (Button)Controls[Controls.Count - 1];
        }
    }
}
