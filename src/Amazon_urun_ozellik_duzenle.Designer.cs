namespace Opencart_Pazaryeri_Entegrasyonu
{
    partial class Amazon_urun_ozellik_duzenle
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblListeBaslik;
        private System.Windows.Forms.ListBox lstUrunler;
        private System.Windows.Forms.Label lblUrunBilgi;
        private System.Windows.Forms.DataGridView grdAlanlar;
        private System.Windows.Forms.Button btnYenile;
        private System.Windows.Forms.Button btnGonder;
        private System.Windows.Forms.CheckBox chkVarsayilan;
        private System.Windows.Forms.CheckBox chkTumAlanlar;
        private System.Windows.Forms.Label lblDurum;
        private System.Windows.Forms.ComboBox cmbTedarikci;
        private System.Windows.Forms.ComboBox cmbTip;
        private System.Windows.Forms.Button btnYzDuzelt;
        private System.Windows.Forms.CheckBox chkYzSecili;


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblListeBaslik = new System.Windows.Forms.Label();
            this.lstUrunler = new System.Windows.Forms.ListBox();
            this.lblUrunBilgi = new System.Windows.Forms.Label();
            this.grdAlanlar = new System.Windows.Forms.DataGridView();
            this.btnYenile = new System.Windows.Forms.Button();
            this.btnGonder = new System.Windows.Forms.Button();
            this.chkVarsayilan = new System.Windows.Forms.CheckBox();
            this.chkTumAlanlar = new System.Windows.Forms.CheckBox();
            this.lblDurum = new System.Windows.Forms.Label();
            this.cmbTedarikci = new System.Windows.Forms.ComboBox();
            this.cmbTip = new System.Windows.Forms.ComboBox();
            this.btnYzDuzelt = new System.Windows.Forms.Button();
            this.chkYzSecili = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.grdAlanlar)).BeginInit();
            this.SuspendLayout();
            // 
            // lblListeBaslik
            // 
            this.lblListeBaslik.AutoSize = true;
            this.lblListeBaslik.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblListeBaslik.Location = new System.Drawing.Point(12, 12);
            this.lblListeBaslik.Name = "lblListeBaslik";
            this.lblListeBaslik.Size = new System.Drawing.Size(160, 13);
            this.lblListeBaslik.Text = "Tamamlanamayan Kartlar";
            // 
            // lstUrunler
            // 
            this.lstUrunler.FormattingEnabled = true;
            this.lstUrunler.HorizontalScrollbar = true;
            this.lstUrunler.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.lstUrunler.Location = new System.Drawing.Point(12, 60);
            this.lstUrunler.Name = "lstUrunler";
            this.lstUrunler.Size = new System.Drawing.Size(330, 537);
            this.lstUrunler.TabIndex = 0;
            this.lstUrunler.SelectedIndexChanged += new System.EventHandler(this.lstUrunler_SelectedIndexChanged);
            // 
            // lblUrunBilgi
            // 
            this.lblUrunBilgi.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblUrunBilgi.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lblUrunBilgi.Location = new System.Drawing.Point(357, 12);
            this.lblUrunBilgi.Name = "lblUrunBilgi";
            this.lblUrunBilgi.Size = new System.Drawing.Size(587, 17);
            this.lblUrunBilgi.Text = "";
            // 
            // chkTumAlanlar
            // 
            this.chkTumAlanlar.AutoSize = true;
            this.chkTumAlanlar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.chkTumAlanlar.Location = new System.Drawing.Point(950, 11);
            this.chkTumAlanlar.Name = "chkTumAlanlar";
            this.chkTumAlanlar.Size = new System.Drawing.Size(150, 17);
            this.chkTumAlanlar.TabIndex = 5;
            this.chkTumAlanlar.Text = "Tüm alanları göster";
            this.chkTumAlanlar.UseVisualStyleBackColor = true;
            this.chkTumAlanlar.CheckedChanged += new System.EventHandler(this.chkTumAlanlar_CheckedChanged);
            // 
            // grdAlanlar
            // 
            this.grdAlanlar.AllowUserToResizeRows = false;
            this.grdAlanlar.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grdAlanlar.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.grdAlanlar.Location = new System.Drawing.Point(360, 32);
            this.grdAlanlar.Name = "grdAlanlar";
            this.grdAlanlar.Size = new System.Drawing.Size(784, 563);
            this.grdAlanlar.TabIndex = 1;
            // 
            // btnYenile
            // 
            this.btnYenile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left))));
            this.btnYenile.Location = new System.Drawing.Point(12, 604);
            this.btnYenile.Name = "btnYenile";
            this.btnYenile.Size = new System.Drawing.Size(120, 30);
            this.btnYenile.TabIndex = 2;
            this.btnYenile.Text = "Listeyi Yenile";
            this.btnYenile.UseVisualStyleBackColor = true;
            this.btnYenile.Click += new System.EventHandler(this.btnYenile_Click);
            // 
            // btnGonder
            // 
            this.btnGonder.BackColor = System.Drawing.Color.SeaGreen;
            this.btnGonder.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnGonder.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.btnGonder.ForeColor = System.Drawing.Color.White;
            this.btnGonder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnGonder.Location = new System.Drawing.Point(994, 604);
            this.btnGonder.Name = "btnGonder";
            this.btnGonder.Size = new System.Drawing.Size(150, 30);
            this.btnGonder.TabIndex = 3;
            this.btnGonder.Text = "Amazon'a Gönder";
            this.btnGonder.UseVisualStyleBackColor = false;
            this.btnGonder.Click += new System.EventHandler(this.btnGonder_Click);
            // 
            // chkVarsayilan
            // 
            this.chkVarsayilan.AutoSize = true;
            this.chkVarsayilan.Checked = true;
            this.chkVarsayilan.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkVarsayilan.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.chkVarsayilan.Location = new System.Drawing.Point(700, 611);
            this.chkVarsayilan.Name = "chkVarsayilan";
            this.chkVarsayilan.Size = new System.Drawing.Size(280, 17);
            this.chkVarsayilan.TabIndex = 4;
            this.chkVarsayilan.Text = "Elle girdiklerimi bu TİP için varsayılan yap";
            this.chkVarsayilan.UseVisualStyleBackColor = true;
            // 
            // lblDurum
            // 
            this.lblDurum.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lblDurum.Location = new System.Drawing.Point(141, 604);
            this.lblDurum.Name = "lblDurum";
            this.lblDurum.Size = new System.Drawing.Size(553, 30);
            this.lblDurum.Text = "";
            this.lblDurum.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cmbTedarikci
            // 
            this.cmbTedarikci.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTedarikci.FormattingEnabled = true;
            this.cmbTedarikci.Location = new System.Drawing.Point(12, 32);
            this.cmbTedarikci.Name = "cmbTedarikci";
            this.cmbTedarikci.Size = new System.Drawing.Size(163, 21);
            this.cmbTedarikci.TabIndex = 6;
            this.cmbTedarikci.SelectedIndexChanged += new System.EventHandler(this.cmbTedarikci_SelectedIndexChanged);
            // 
            // cmbTip
            // 
            this.cmbTip.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTip.FormattingEnabled = true;
            this.cmbTip.Location = new System.Drawing.Point(179, 32);
            this.cmbTip.Name = "cmbTip";
            this.cmbTip.Size = new System.Drawing.Size(163, 21);
            this.cmbTip.TabIndex = 7;
            this.cmbTip.SelectedIndexChanged += new System.EventHandler(this.cmbTip_SelectedIndexChanged);
            // 
            // btnYzDuzelt
            // 
            this.btnYzDuzelt.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnYzDuzelt.BackColor = System.Drawing.Color.FromArgb(13, 71, 161);
            this.btnYzDuzelt.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnYzDuzelt.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.btnYzDuzelt.ForeColor = System.Drawing.Color.White;
            this.btnYzDuzelt.Location = new System.Drawing.Point(12, 640);
            this.btnYzDuzelt.Name = "btnYzDuzelt";
            this.btnYzDuzelt.Size = new System.Drawing.Size(330, 30);
            this.btnYzDuzelt.TabIndex = 8;
            this.btnYzDuzelt.Text = "Yapay Zekâ ile Düzelt ve Gönder";
            this.btnYzDuzelt.UseVisualStyleBackColor = false;
            this.btnYzDuzelt.Click += new System.EventHandler(this.btnYzDuzelt_Click);
            // 
            // chkYzSecili
            // 
            this.chkYzSecili.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.chkYzSecili.AutoSize = true;
            this.chkYzSecili.Location = new System.Drawing.Point(352, 647);
            this.chkYzSecili.Name = "chkYzSecili";
            this.chkYzSecili.Size = new System.Drawing.Size(140, 17);
            this.chkYzSecili.TabIndex = 9;
            this.chkYzSecili.Text = "Yalnız seçili ürünü düzelt";
            this.chkYzSecili.UseVisualStyleBackColor = true;
            // 
            // Amazon_urun_ozellik_duzenle
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1156, 682);
            this.MinimumSize = new System.Drawing.Size(900, 520);
            this.Controls.Add(this.lblListeBaslik);
            this.Controls.Add(this.lstUrunler);
            this.Controls.Add(this.lblUrunBilgi);
            this.Controls.Add(this.grdAlanlar);
            this.Controls.Add(this.btnYenile);
            this.Controls.Add(this.btnGonder);
            this.Controls.Add(this.chkVarsayilan);
            this.Controls.Add(this.chkTumAlanlar);
            this.Controls.Add(this.lblDurum);
            this.Controls.Add(this.cmbTedarikci);
            this.Controls.Add(this.cmbTip);
            this.Controls.Add(this.btnYzDuzelt);
            this.Controls.Add(this.chkYzSecili);
            this.Name = "Amazon_urun_ozellik_duzenle";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Amazon - Ürün Özellik Düzenleme (Elle Tamamlama)";
            this.Load += new System.EventHandler(this.Amazon_urun_ozellik_duzenle_Load);
            ((System.ComponentModel.ISupportInitialize)(this.grdAlanlar)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
