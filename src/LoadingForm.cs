/*
 * Turns the designer form into a borderless, centred splash that shows a stretched loading
 * animation above a white message strip; ConfigureLoadingGif runs after InitializeComponent, so
 * its size and style replace the designer values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class LoadingForm : Form
    {
        private PictureBox pictureBox;

        public LoadingForm()
        {
            InitializeComponent();
            ConfigureLoadingGif();
        }

        private void ConfigureLoadingGif()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // Magenta is the transparency key, so any magenta area of the form shows whatever lies
            // behind the window.
            BackColor = Color.Magenta;
            TransparencyKey = Color.Magenta;
            ClientSize = new Size(400, 248);
            ShowInTaskbar = false;

            Label lblMessage = new Label
            {
                Text = "İşlemler devam ediyor, lütfen bekleyiniz ve formu kapatmayınız.",
                Dock = DockStyle.Bottom,
                Height = 48,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(55, 55, 55),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Padding = new Padding(8, 0, 8, 0)
            };

            pictureBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.StretchImage,
                BackColor = Color.Transparent
            };

            try
            {
                // The path is relative to the current working directory; if loading fails, a
                // message box appears and the form still shows, without the image.
                pictureBox.Image = Image.FromFile("image/loading.gif");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Loading gif dosyası bulunamadı: " + ex.Message);
            }

            Controls.Add(pictureBox);
            // Added last, the label docks to the bottom first and the picture box fills the 200
            // pixels left above it.
            Controls.Add(lblMessage);
        }
    }
}
