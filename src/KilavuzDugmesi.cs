/*
 * Builds the purple guide button and menu item that open the in-app user guide, optionally at a
 * section anchor. Both Olustur overloads and both placement helpers funnel into the Func<string>
 * version, so a fixed section is just a lambda that returns it. On click the section is read, any
 * exception while reading it is dropped, and Kullanim_kilavuzu.Ac receives the result. SagUsteKoy
 * and SagAltaKoy add the button to a container and re-run a positioning lambda whenever the
 * container resizes or the button changes size.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Pencerelere aynı biçimde eklenen kısa "Kılavuz" düğmesi. Tıklandığında
    /// <see cref="Kullanim_kilavuzu"/> açılır ve, varsa verilen bölüm çapasına gider.
    /// </summary>
    internal static class KilavuzDugmesi
    {
        private const string Metin = "Kılavuz";
        private const string Ipucu = "Bu ekranın kullanım kılavuzunu açar.";
        private static readonly Color Mor = Color.FromArgb(94, 79, 217);
        private static readonly Color KoyuMor = Color.FromArgb(70, 56, 190);

        /// <summary>
        /// Wraps the fixed section in a lambda so clicks take the same path through Ac as the
        /// deferred overload.
        /// </summary>
        public static Button Olustur(string bolum) => Olustur(() => bolum);

        /// <summary>
        /// Bölüm, düğmeye basıldığı anda okunur.
        /// </summary>
        public static Button Olustur(Func<string> bolum)
        {
            // TabStop is off, so keyboard focus skips the button; AutoSize with GrowAndShrink fits
            // it to the bold text plus padding, while MinimumSize only sets a 26-pixel floor for
            // the height.
            var düğme = new Button
            {
                Text = Metin,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = Mor,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Padding = new Padding(8, 1, 8, 1),
                Margin = new Padding(6, 3, 3, 3),
                MinimumSize = new Size(0, 26),
                TabStop = false,
                UseVisualStyleBackColor = false
            };
            düğme.FlatAppearance.BorderSize = 0;
            düğme.FlatAppearance.MouseOverBackColor = KoyuMor;
            düğme.FlatAppearance.MouseDownBackColor = KoyuMor;
            // The delegate is captured, not its value, so a screen whose section changes later
            // still opens the section that is current at click time.
            düğme.Click += (s, e) => Ac(bolum);

            // The tooltip is not added to any container, so it is disposed together with the
            // button and does not outlive it.
            var ipucu = new ToolTip();
            ipucu.SetToolTip(düğme, Ipucu);
            düğme.Disposed += (s, e) => ipucu.Dispose();
            return düğme;
        }

        /// <summary>
        /// Menu form of the same entry point; here the section is fixed and goes straight to
        /// Kullanim_kilavuzu.Ac, which sanitizes it itself.
        /// </summary>
        public static ToolStripMenuItem MenuOgesi(string bolum)
        {
            var oge = new ToolStripMenuItem(Metin)
            {
                ToolTipText = Ipucu,
                ForeColor = Mor,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            oge.Click += (s, e) => Kullanim_kilavuzu.Ac(bolum);
            return oge;
        }

        /// <summary>
        /// Düğmeyi kabın sağ üst köşesine yerleştirir; kap yeniden boyutlandıkça konumu güncellenir.
        /// </summary>
        /// <param name="sag">Düğmenin kabın iç sağ kenarına uzaklığı.</param>
        /// <param name="ust">Düğmenin kabın iç üst kenarına uzaklığı.</param>
        /// <param name="enSol">Düğmenin sola en fazla gelebileceği koordinat.</param>
        public static Button SagUsteKoy(Control kap, string bolum, int sag = 12, int ust = 8, Func<int> enSol = null) =>
            SagUsteKoy(kap, () => bolum, sag, ust, enSol);

        public static Button SagUsteKoy(Control kap, Func<string> bolum, int sag = 12, int ust = 8, Func<int> enSol = null)
        {
            Button düğme = Olustur(bolum);
            düğme.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            kap.Controls.Add(düğme);

            Action hizala = () =>
            {
                // Example: client width 500, button width 70, sag 12 gives x = 418; if enSol
                // returns 450, the button sits at 450, so the left limit wins over the right
                // margin and the button may run past the edge.
                int sagHedef = kap.ClientSize.Width - düğme.Width - sag;
                // Without enSol the only floor is 0; enSol is evaluated on every realignment, so
                // it can follow controls that move.
                int soldanEn = enSol != null ? enSol() : 0;
                düğme.Location = new Point(Math.Max(soldanEn, sagHedef), ust);
            };
            hizala();
            // AutoSize can change the width after placement, which moves the right-aligned target,
            // so the position is recomputed then too.
            düğme.SizeChanged += (s, e) => hizala();
            // The Resize handler reapplies the margin and the enSol floor each time, which the
            // Anchor setting alone would not do.
            kap.Resize += (s, e) => hizala();
            // Puts the button above controls added earlier that may overlap the corner.
            düğme.BringToFront();
            return düğme;
        }

        /// <summary>
        /// Düğmeyi kabın sağ alt köşesine yerleştirir; kap yeniden boyutlandıkça konumu güncellenir.
        /// </summary>
        public static Button SagAltaKoy(Control kap, string bolum, int sag = 12, int alt = 10)
        {
            Button düğme = Olustur(bolum);
            düğme.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            kap.Controls.Add(düğme);

            // Both coordinates are clamped to 0, so in a container smaller than the button it
            // stays at the top-left instead of moving to negative coordinates.
            Action hizala = () => düğme.Location = new Point(
                Math.Max(0, kap.ClientSize.Width - düğme.Width - sag),
                Math.Max(0, kap.ClientSize.Height - düğme.Height - alt));
            hizala();
            düğme.SizeChanged += (s, e) => hizala();
            kap.Resize += (s, e) => hizala();
            düğme.BringToFront();
            return düğme;
        }

        private static void Ac(Func<string> bolum)
        {
            string aktÇapa = null;
            // Any failure while reading the section, including a null delegate, falls back to
            // opening the guide at its start, since Kullanim_kilavuzu.Ac turns null into an empty
            // anchor.
            try { aktÇapa = bolum?.Invoke(); } catch { }
            Kullanim_kilavuzu.Ac(aktÇapa);
        }
    }
}
