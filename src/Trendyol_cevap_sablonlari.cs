/*
 * Shows the saved answer templates in an editable grid of title and text and writes them back on
 * save. The constructor builds the controls and defers loading the rows to the Load event. Kaydet
 * reads the grid, checks each row and passes the whole list to TrendyolSorularDb.SablonlariYaz
 * before closing.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    // Hazır cevap şablonları penceresi.
    public class Trendyol_cevap_sablonlari : Form
    {
        private DataGridView dgv;

        public Trendyol_cevap_sablonlari()
        {
            ArayuzKur();
            Load += (s, e) => Yukle();
        }

        private void ArayuzKur()
        {
            Text = "Hazır Cevap Şablonları";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(900, 520);
            MinimumSize = new Size(700, 400);

            var ust = new Label
            {
                Dock = DockStyle.Top, Height = 42, Padding = new Padding(12, 10, 12, 0),
                ForeColor = Color.DimGray,
                Text = "Başlık listede görünür, metin cevap kutusuna yazılır. Satır silmek için satırı seçip Delete tuşuna basın. " +
                       "Telefon, e-posta ve link içeren cevapları Trendyol reddeder."
            };

            // Rows can be added through the trailing new row and removed with Delete, as the label
            // above tells the user.
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true,
                RowHeadersVisible = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };

            var alt = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 44,
                FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 8)
            };
            var kaydet = new Button
            {
                Text = "Kaydet", Width = 120, Height = 28,
                BackColor = Color.FromArgb(240, 100, 20), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Margin = new Padding(8, 0, 0, 0)
            };
            kaydet.Click += (s, e) => Kaydet();
            var kapat = new Button { Text = "Kapat", Width = 100, Height = 28 };
            kapat.Click += (s, e) => Close();
            // The panel flows right to left, so Kapat, added first, sits at the far right with
            // Kaydet to its left.
            alt.Controls.Add(kapat);
            alt.Controls.Add(kaydet);

            // The Fill grid is added before the top and bottom bars so docking gives it only the
            // space those bars leave.
            Controls.Add(dgv);
            Controls.Add(alt);
            Controls.Add(ust);
        }

        private void Yukle()
        {
            // The rows live in the grid itself: Mono's grid, bound to a DataTable, throws when a cell of its
            // new row is left (Tab, Enter or a click), which ended the program while a template was typed.
            dgv.Columns.Add("Başlık", "Başlık");
            dgv.Columns.Add("Cevap Metni", "Cevap Metni");

            foreach (var r in TrendyolSorularDb.SablonlariOku())
                dgv.Rows.Add(r.Baslik, r.Metin);

            // Fill weights 60 and 200 split the width about 23% to 77% between title and text.
            if (dgv.Columns.Contains("Başlık")) dgv.Columns["Başlık"].FillWeight = 60;
            if (dgv.Columns.Contains("Cevap Metni")) dgv.Columns["Cevap Metni"].FillWeight = 200;
        }

        private void Kaydet()
        {
            try
            {
                // This commits the cell still being edited, so its text is in the grid before the
                // rows are read.
                dgv.EndEdit();
                var liste = new System.Collections.Generic.List<TrendyolSorularDb.Sablon>();
                foreach (DataGridViewRow r in dgv.Rows)
                {
                    // The grid's empty new row is not a template.
                    if (r.IsNewRow) continue;
                    string baslik = r.Cells["Başlık"].Value?.ToString();
                    string metin = r.Cells["Cevap Metni"].Value?.ToString();
                    // Rows missing a title or a text are skipped without a warning.
                    if (string.IsNullOrWhiteSpace(baslik) || string.IsNullOrWhiteSpace(metin)) continue;
                    // A text under 10 characters after trimming stops the whole save, so nothing
                    // is written: "Merhaba" (7) stops it, "Teşekkürler" (11) passes.
                    if (metin.Trim().Length < 10)
                    {
                        MessageBox.Show("\"" + baslik + "\" şablonunun metni 10 karakterden kısa; "
                            + "Trendyol bu uzunlukta cevap kabul etmiyor.",
                            "Kaydedilmedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    liste.Add(new TrendyolSorularDb.Sablon { Baslik = baslik.Trim(), Metin = metin.Trim() });
                }
                // The window closes only after a successful write; an exception shows its message
                // and leaves the form open with the edits intact.
                TrendyolSorularDb.SablonlariYaz(liste);
                MessageBox.Show(liste.Count + " şablon kaydedildi.", "Tamam", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Şablonlar kaydedilemedi: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
