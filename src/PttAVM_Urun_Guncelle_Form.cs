/*
 * Lets a user type credentials, store and supplier, then runs one comparative stock/price update
 * through PttavmUrunGonder on a worker thread while its log goes into the window's rich text box.
 * The button stays disabled for the whole run, so one window cannot start two runs at once. The
 * static helper answers how many requests a supplier's products need. It counts that supplier's
 * rows in the local SQLite product table and divides by the per-request limit, rounding up.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Bir PttAVM mağazası ve tedarikçisi için karşılaştırmalı stok/fiyat güncellemesi penceresi.
    /// Ana pencere mağaza, kullanıcı, şifre, tedarikçi ve plan özetini kutulara yazar.
    /// </summary>
    public class PttAVM_Urun_Guncelle_Form : Form
    {
        /// <summary>
        /// Public so the main window can fill these boxes before showing the form.
        /// </summary>
        public readonly TextBox txtAuthUser = new TextBox { Width = 140 };
        public readonly TextBox txtPassword = new TextBox { Width = 140, UseSystemPasswordChar = true };
        public readonly TextBox txtMagaza = new TextBox { Width = 140 };
        public readonly TextBox txtSupplier = new TextBox { Width = 140 };
        /// <summary>
        /// Read-only and filled by the caller; the form never writes to it itself.
        /// </summary>
        public readonly TextBox txtSyncOzet = new TextBox { Dock = DockStyle.Top, Height = 40, Multiline = true, ReadOnly = true };
        private readonly Button btnGuncelle = new Button { Text = "Stok / Fiyat Güncelle", AutoSize = true };
        private readonly RichTextBox rtbLog = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true };

        public PttAVM_Urun_Guncelle_Form()
        {
            Text = "PttAVM Stok / Fiyat Güncelleme";
            Size = new Size(820, 520);
            StartPosition = FormStartPosition.CenterScreen;
            var ust = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
            // Each pair adds its label and then its box, so the flow panel shows the fields in
            // this array's order.
            foreach (var (etiket, kutu) in new[] { ("Kullanıcı", txtAuthUser), ("Şifre", txtPassword), ("Mağaza", txtMagaza), ("Tedarikçi", txtSupplier) })
            {
                ust.Controls.Add(new Label { Text = etiket, AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
                ust.Controls.Add(kutu);
            }
            ust.Controls.Add(btnGuncelle);
            // The log is added first and the top panel last, so docking puts the panel at the top,
            // the summary under it and the log in the remaining space. Changing the order changes
            // that layout.
            Controls.Add(rtbLog);
            Controls.Add(txtSyncOzet);
            Controls.Add(ust);
            // The async handler re-enables the button in finally, so an exception from the service
            // cannot leave the button disabled.
            btnGuncelle.Click += async (s, e) =>
            {
                btnGuncelle.Enabled = false;
                try
                {
                    string kul = txtAuthUser.Text.Trim();
                    // The user name and store are trimmed and form the log label, for example
                    // "[ali, magaza1]". The password is passed exactly as typed.
                    var svc = new PttavmUrunGonder("[" + kul + ", " + txtMagaza.Text.Trim() + "]", kul, txtPassword.Text)
                    {
                        OutputRichTextBox = rtbLog
                    };
                    // Task.Run keeps the UI thread responsive during the update; only the one
                    // supplier in the box is sent.
                    await Task.Run(() => svc.KarsilastirmaliStokFiyatGuncelleAsync(new List<string> { txtSupplier.Text.Trim() }));
                }
                catch (Exception ex)
                {
                    UIThreadHelper.AppendTextSafe(rtbLog, "[PTT-GÜNCELLE][HATA] " + ex.Message + "\n");
                }
                finally { btnGuncelle.Enabled = true; }
            };
        }
    }

    /// <summary>PttAVM stok/fiyat eşitlemesinin plan bilgileri.</summary>
    public static class Match_Products_and_Update_PttAVM
    {
        // PttAVM'ye bir istekte giden en fazla ürün (PttavmUrunGonder ile aynı).
        private const int IstekBasinaUrun = 1000;

        /// <summary>Tedarikçinin ürünlerini göndermek için gereken istek sayısı.</summary>
        public static int BuildPttAvmSyncPlanRequestCount(string magazaKey, string tedarikci)
        {
            // The relative file name is resolved against the process's working directory.
            using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;"))
            using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM urun_tablosu WHERE kaynak_adi = @t", conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("@t", tedarikci);
                long adet = Convert.ToInt64(cmd.ExecuteScalar());
                // Integer ceiling division: 0 rows give 0 requests, 1000 give 1, 1001 give 2 and
                // 2500 give 3.
                return (int)((adet + IstekBasinaUrun - 1) / IstekBasinaUrun);
            }
        }
    }
}
