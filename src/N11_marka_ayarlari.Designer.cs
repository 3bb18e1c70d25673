using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class N11_marka_ayarlari
    {
        private System.ComponentModel.IContainer components = null;
        private Label lblAciklama;
        private Label lblGenelBaslik;
        private Label lblGenelMod;
        private ComboBox cmbGenelMod;
        private Label lblGenelOzel;
        private TextBox txtGenelMarka;
        private Button btnGenelKaydet;
        private Label lblMagazaBaslik;
        private Label lblMagaza;
        private ComboBox cmbMagaza;
        private Label lblTedarikci;
        private ComboBox cmbTedarikci;
        private Label lblMod;
        private ComboBox cmbMod;
        private Label lblOzel;
        private TextBox txtOzelMarka;
        private Button btnKaydet;
        private Button btnSil;
        private Label lblKayitli;
        private ListBox lstKayitli;
        private Label lblDurum;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblAciklama = new System.Windows.Forms.Label();
            this.lblGenelBaslik = new System.Windows.Forms.Label();
            this.lblGenelMod = new System.Windows.Forms.Label();
            this.cmbGenelMod = new System.Windows.Forms.ComboBox();
            this.lblGenelOzel = new System.Windows.Forms.Label();
            this.txtGenelMarka = new System.Windows.Forms.TextBox();
            this.btnGenelKaydet = new System.Windows.Forms.Button();
            this.lblMagazaBaslik = new System.Windows.Forms.Label();
            this.lblMagaza = new System.Windows.Forms.Label();
            this.cmbMagaza = new System.Windows.Forms.ComboBox();
            this.lblTedarikci = new System.Windows.Forms.Label();
            this.cmbTedarikci = new System.Windows.Forms.ComboBox();
            this.lblMod = new System.Windows.Forms.Label();
            this.cmbMod = new System.Windows.Forms.ComboBox();
            this.lblOzel = new System.Windows.Forms.Label();
            this.txtOzelMarka = new System.Windows.Forms.TextBox();
            this.btnKaydet = new System.Windows.Forms.Button();
            this.btnSil = new System.Windows.Forms.Button();
            this.lblKayitli = new System.Windows.Forms.Label();
            this.lstKayitli = new System.Windows.Forms.ListBox();
            this.lblDurum = new System.Windows.Forms.Label();
            this.SuspendLayout();
            //
            // lblAciklama
            //
            this.lblAciklama.Location = new System.Drawing.Point(12, 9);
            this.lblAciklama.Name = "lblAciklama";
            this.lblAciklama.Size = new System.Drawing.Size(660, 30);
            this.lblAciklama.TabIndex = 0;
            this.lblAciklama.Text = "N11 gönderiminde kullanılacak marka: önce mağaza+tedarikçi ayarına bakılır; yoksa GENEL ayar gider. İkisi de bu ekranda.";
            //
            // lblGenelBaslik
            //
            this.lblGenelBaslik.AutoSize = true;
            this.lblGenelBaslik.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblGenelBaslik.ForeColor = System.Drawing.Color.Chocolate;
            this.lblGenelBaslik.Location = new System.Drawing.Point(12, 46);
            this.lblGenelBaslik.Name = "lblGenelBaslik";
            this.lblGenelBaslik.TabIndex = 1;
            this.lblGenelBaslik.Text = "GENEL AYAR  (özel ayarı olmayan her gönderimde bu gider)";
            //
            // lblGenelMod
            //
            this.lblGenelMod.AutoSize = true;
            this.lblGenelMod.Location = new System.Drawing.Point(12, 72);
            this.lblGenelMod.Name = "lblGenelMod";
            this.lblGenelMod.TabIndex = 2;
            this.lblGenelMod.Text = "Marka Ayarı:";
            //
            // cmbGenelMod
            //
            this.cmbGenelMod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbGenelMod.Location = new System.Drawing.Point(110, 69);
            this.cmbGenelMod.Name = "cmbGenelMod";
            this.cmbGenelMod.Size = new System.Drawing.Size(230, 21);
            this.cmbGenelMod.TabIndex = 3;
            this.cmbGenelMod.SelectedIndexChanged += new System.EventHandler(this.cmbGenelMod_SelectedIndexChanged);
            //
            // lblGenelOzel
            //
            this.lblGenelOzel.AutoSize = true;
            this.lblGenelOzel.Location = new System.Drawing.Point(352, 72);
            this.lblGenelOzel.Name = "lblGenelOzel";
            this.lblGenelOzel.TabIndex = 4;
            this.lblGenelOzel.Text = "Kendi Markam:";
            //
            // txtGenelMarka
            //
            this.txtGenelMarka.Enabled = false;
            this.txtGenelMarka.Location = new System.Drawing.Point(438, 69);
            this.txtGenelMarka.Name = "txtGenelMarka";
            this.txtGenelMarka.Size = new System.Drawing.Size(140, 20);
            this.txtGenelMarka.TabIndex = 5;
            //
            // btnGenelKaydet
            //
            this.btnGenelKaydet.BackColor = System.Drawing.Color.DarkOrange;
            this.btnGenelKaydet.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnGenelKaydet.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.btnGenelKaydet.ForeColor = System.Drawing.Color.White;
            this.btnGenelKaydet.Location = new System.Drawing.Point(586, 66);
            this.btnGenelKaydet.Name = "btnGenelKaydet";
            this.btnGenelKaydet.Size = new System.Drawing.Size(86, 26);
            this.btnGenelKaydet.TabIndex = 6;
            this.btnGenelKaydet.Text = "Kaydet";
            this.btnGenelKaydet.UseVisualStyleBackColor = false;
            this.btnGenelKaydet.Click += new System.EventHandler(this.btnGenelKaydet_Click);
            //
            // lblMagazaBaslik
            //
            this.lblMagazaBaslik.AutoSize = true;
            this.lblMagazaBaslik.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblMagazaBaslik.ForeColor = System.Drawing.Color.Chocolate;
            this.lblMagazaBaslik.Location = new System.Drawing.Point(12, 108);
            this.lblMagazaBaslik.Name = "lblMagazaBaslik";
            this.lblMagazaBaslik.TabIndex = 7;
            this.lblMagazaBaslik.Text = "MAĞAZA + TEDARİKÇİ AYARI  (genelden farklı davranacaklar)";
            //
            // lblMagaza
            //
            this.lblMagaza.AutoSize = true;
            this.lblMagaza.Location = new System.Drawing.Point(12, 136);
            this.lblMagaza.Name = "lblMagaza";
            this.lblMagaza.TabIndex = 8;
            this.lblMagaza.Text = "Mağaza:";
            //
            // cmbMagaza
            //
            this.cmbMagaza.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbMagaza.Location = new System.Drawing.Point(110, 133);
            this.cmbMagaza.Name = "cmbMagaza";
            this.cmbMagaza.Size = new System.Drawing.Size(230, 21);
            this.cmbMagaza.TabIndex = 9;
            this.cmbMagaza.SelectedIndexChanged += new System.EventHandler(this.cmbMagaza_SelectedIndexChanged);
            //
            // lblTedarikci
            //
            this.lblTedarikci.AutoSize = true;
            this.lblTedarikci.Location = new System.Drawing.Point(352, 136);
            this.lblTedarikci.Name = "lblTedarikci";
            this.lblTedarikci.TabIndex = 10;
            this.lblTedarikci.Text = "Tedarikçi:";
            //
            // cmbTedarikci
            //
            this.cmbTedarikci.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTedarikci.Location = new System.Drawing.Point(438, 133);
            this.cmbTedarikci.Name = "cmbTedarikci";
            this.cmbTedarikci.Size = new System.Drawing.Size(234, 21);
            this.cmbTedarikci.TabIndex = 11;
            this.cmbTedarikci.SelectedIndexChanged += new System.EventHandler(this.cmbTedarikci_SelectedIndexChanged);
            //
            // lblMod
            //
            this.lblMod.AutoSize = true;
            this.lblMod.Location = new System.Drawing.Point(12, 166);
            this.lblMod.Name = "lblMod";
            this.lblMod.TabIndex = 12;
            this.lblMod.Text = "Marka Ayarı:";
            //
            // cmbMod
            //
            this.cmbMod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbMod.Location = new System.Drawing.Point(110, 163);
            this.cmbMod.Name = "cmbMod";
            this.cmbMod.Size = new System.Drawing.Size(230, 21);
            this.cmbMod.TabIndex = 13;
            this.cmbMod.SelectedIndexChanged += new System.EventHandler(this.cmbMod_SelectedIndexChanged);
            //
            // lblOzel
            //
            this.lblOzel.AutoSize = true;
            this.lblOzel.Location = new System.Drawing.Point(352, 166);
            this.lblOzel.Name = "lblOzel";
            this.lblOzel.TabIndex = 14;
            this.lblOzel.Text = "Kendi Markam:";
            //
            // txtOzelMarka
            //
            this.txtOzelMarka.Enabled = false;
            this.txtOzelMarka.Location = new System.Drawing.Point(438, 163);
            this.txtOzelMarka.Name = "txtOzelMarka";
            this.txtOzelMarka.Size = new System.Drawing.Size(234, 20);
            this.txtOzelMarka.TabIndex = 15;
            //
            // btnKaydet
            //
            this.btnKaydet.Location = new System.Drawing.Point(110, 192);
            this.btnKaydet.Name = "btnKaydet";
            this.btnKaydet.Size = new System.Drawing.Size(155, 28);
            this.btnKaydet.TabIndex = 16;
            this.btnKaydet.Text = "Kaydet";
            this.btnKaydet.UseVisualStyleBackColor = true;
            this.btnKaydet.Click += new System.EventHandler(this.btnKaydet_Click);
            //
            // btnSil
            //
            this.btnSil.Location = new System.Drawing.Point(275, 192);
            this.btnSil.Name = "btnSil";
            this.btnSil.Size = new System.Drawing.Size(155, 28);
            this.btnSil.TabIndex = 17;
            this.btnSil.Text = "Bu Ayarı Kaldır";
            this.btnSil.UseVisualStyleBackColor = true;
            this.btnSil.Click += new System.EventHandler(this.btnSil_Click);
            //
            // lblKayitli
            //
            this.lblKayitli.AutoSize = true;
            this.lblKayitli.Location = new System.Drawing.Point(12, 232);
            this.lblKayitli.Name = "lblKayitli";
            this.lblKayitli.TabIndex = 18;
            this.lblKayitli.Text = "Kayıtlı mağaza+tedarikçi ayarları:";
            //
            // lstKayitli
            //
            this.lstKayitli.FormattingEnabled = true;
            this.lstKayitli.Location = new System.Drawing.Point(12, 250);
            this.lstKayitli.Name = "lstKayitli";
            this.lstKayitli.Size = new System.Drawing.Size(660, 134);
            this.lstKayitli.TabIndex = 19;
            //
            // lblDurum
            //
            this.lblDurum.Location = new System.Drawing.Point(12, 394);
            this.lblDurum.Name = "lblDurum";
            this.lblDurum.Size = new System.Drawing.Size(660, 30);
            this.lblDurum.TabIndex = 20;
            this.lblDurum.Text = "";
            //
            // N11_marka_ayarlari
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(684, 430);
            this.Controls.Add(this.lblAciklama);
            this.Controls.Add(this.lblGenelBaslik);
            this.Controls.Add(this.lblGenelMod);
            this.Controls.Add(this.cmbGenelMod);
            this.Controls.Add(this.lblGenelOzel);
            this.Controls.Add(this.txtGenelMarka);
            this.Controls.Add(this.btnGenelKaydet);
            this.Controls.Add(this.lblMagazaBaslik);
            this.Controls.Add(this.lblMagaza);
            this.Controls.Add(this.cmbMagaza);
            this.Controls.Add(this.lblTedarikci);
            this.Controls.Add(this.cmbTedarikci);
            this.Controls.Add(this.lblMod);
            this.Controls.Add(this.cmbMod);
            this.Controls.Add(this.lblOzel);
            this.Controls.Add(this.txtOzelMarka);
            this.Controls.Add(this.btnKaydet);
            this.Controls.Add(this.btnSil);
            this.Controls.Add(this.lblKayitli);
            this.Controls.Add(this.lstKayitli);
            this.Controls.Add(this.lblDurum);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "N11_marka_ayarlari";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "N11 Marka Ayarları";
            this.Load += new System.EventHandler(this.N11_marka_ayarlari_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
