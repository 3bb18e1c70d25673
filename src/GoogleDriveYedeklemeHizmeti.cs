/*
 * Shows the backup service state, whether a Drive session is stored and the last backup time, and
 * runs a backup on demand while streaming its progress messages into the list. The backup button
 * is enabled only when a Drive session exists. It is disabled during each run until the status is
 * read again.
 */
using System;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Google Drive yedekleme hizmeti penceresi (yedekleme menüsü): hizmetin ve Drive oturumunun
    /// durumu, son yedeğin tarihi ve "Şimdi Yedekle" (veritabanlarını zipleyip Drive'a yükler,
    /// yedi günden eski yedekleri siler).
    /// </summary>
    public class GoogleDriveYedeklemeHizmeti : Form
    {
        private readonly YedeklemeHizmeti _hizmet = new YedeklemeHizmeti();
        private Label lblDurum;
        private ListBox lstIlerleme;
        private Button btnYedekle;

        public GoogleDriveYedeklemeHizmeti()
        {
            InitializeComponent();
            Load += async (s, e) => await DurumuYenileAsync();
        }

        private async System.Threading.Tasks.Task DurumuYenileAsync()
        {
            bool aktif = await _hizmet.HizmetAktifMiAsync();
            bool bagli = await _hizmet.GoogleDriveBagliMiAsync();
            // The last backup date is queried only with an open session; otherwise it stays null
            // and shows as "yok".
            var son = bagli ? await _hizmet.SonYedekTarihiniGetirAsync() : null;
            lblDurum.Text = "Hizmet: " + (aktif ? "Aktif" : "Pasif")
                + "    Google Drive oturumu: " + (bagli ? "açık" : "kapalı")
                + "    Son yedek: " + (son.HasValue ? son.Value.LocalDateTime.ToString("dd.MM.yyyy HH:mm") : "yok");
            btnYedekle.Enabled = bagli;
        }

        private async void btnYedekle_Click(object sender, EventArgs e)
        {
            btnYedekle.Enabled = false;
            lstIlerleme.Items.Clear();
            await _hizmet.YedeklemeYapAsync(Application.StartupPath, mesaj =>
            {
                // Messages that arrive after the window is closed are dropped, and BeginInvoke
                // posts each add to the UI thread whichever thread reports it.
                if (IsDisposed) return;
                BeginInvoke(new Action(() => lstIlerleme.Items.Add(DateTime.Now.ToString("HH:mm:ss ") + mesaj)));
            });
            if (!IsDisposed) await DurumuYenileAsync();
        }

        private void InitializeComponent()
        {
            this.lblDurum = new Label { Dock = DockStyle.Top, Height = 30, Text = "Durum okunuyor...", TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            this.btnYedekle = new Button { Dock = DockStyle.Bottom, Height = 32, Text = "Şimdi Yedekle", Enabled = false };
            this.lstIlerleme = new ListBox { Dock = DockStyle.Fill };
            this.btnYedekle.Click += new EventHandler(this.btnYedekle_Click);
            this.Controls.Add(this.lstIlerleme);
            this.Controls.Add(this.btnYedekle);
            this.Controls.Add(this.lblDurum);
            this.ClientSize = new System.Drawing.Size(620, 320);
            this.Text = "Google Drive Yedekleme Hizmeti";
            this.StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
