namespace Opencart_Pazaryeri_Entegrasyonu
{
    partial class Amazon_manuel_eslestirme
    {
        /// <summary>
        /// Gerekli tasarımcı değişkeni.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Kullanılan tüm kaynakları temizleyin.
        /// </summary>
        /// <param name="disposing">yönetilen kaynaklar dispose edilmeliyse doğru; aksi halde yanlış.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Tasarımcı üretimi kod

        /// <summary>
        /// Tasarımcı desteği için gerekli metot - bu metodun
        /// içeriğini kod düzenleyici ile değiştirmeyin.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTedarikci = new System.Windows.Forms.Label();
            this.cmbTedarikci = new System.Windows.Forms.ComboBox();
            this.txtUrunAra = new System.Windows.Forms.TextBox();
            this.btnUrunAra = new System.Windows.Forms.Button();
            this.lblMagaza = new System.Windows.Forms.Label();
            this.cmbMagaza = new System.Windows.Forms.ComboBox();
            this.lstUrunler = new System.Windows.Forms.ListBox();
            this.lblSecili = new System.Windows.Forms.Label();
            this.picBizim = new System.Windows.Forms.PictureBox();
            this.picAmazon = new System.Windows.Forms.PictureBox();
            this.lblBizim = new System.Windows.Forms.Label();
            this.lblAmazonG = new System.Windows.Forms.Label();
            this.btnBarkodlaAra = new System.Windows.Forms.Button();
            this.btnAdlaAra = new System.Windows.Forms.Button();
            this.grdAdaylar = new System.Windows.Forms.DataGridView();
            this.btnEslestir = new System.Windows.Forms.Button();
            this.btnSadeceKaydet = new System.Windows.Forms.Button();
            this.lblTip = new System.Windows.Forms.Label();
            this.cmbTip = new System.Windows.Forms.ComboBox();
            this.btnTipOner = new System.Windows.Forms.Button();
            this.btnYeniKart = new System.Windows.Forms.Button();
            this.lblDurum = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.picBizim)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picAmazon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grdAdaylar)).BeginInit();
            this.SuspendLayout();
            // lblTedarikci
            this.lblTedarikci.AutoSize = true;
            this.lblTedarikci.Location = new System.Drawing.Point(12, 15);
            this.lblTedarikci.Name = "lblTedarikci";
            this.lblTedarikci.Text = "Tedarikçi:";
            // cmbTedarikci
            this.cmbTedarikci.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTedarikci.Location = new System.Drawing.Point(72, 12);
            this.cmbTedarikci.Name = "cmbTedarikci";
            this.cmbTedarikci.Size = new System.Drawing.Size(210, 21);
            this.cmbTedarikci.TabIndex = 0;
            // txtUrunAra
            this.txtUrunAra.Location = new System.Drawing.Point(292, 12);
            this.txtUrunAra.Name = "txtUrunAra";
            this.txtUrunAra.Size = new System.Drawing.Size(170, 20);
            this.txtUrunAra.TabIndex = 1;
            // btnUrunAra
            this.btnUrunAra.Location = new System.Drawing.Point(468, 10);
            this.btnUrunAra.Name = "btnUrunAra";
            this.btnUrunAra.Size = new System.Drawing.Size(72, 24);
            this.btnUrunAra.TabIndex = 2;
            this.btnUrunAra.Text = "Ürün Ara";
            this.btnUrunAra.UseVisualStyleBackColor = true;
            this.btnUrunAra.Click += new System.EventHandler(this.btnUrunAra_Click);
            // lblMagaza
            this.lblMagaza.AutoSize = true;
            this.lblMagaza.Location = new System.Drawing.Point(560, 15);
            this.lblMagaza.Name = "lblMagaza";
            this.lblMagaza.Text = "Hedef Mağaza:";
            // cmbMagaza
            this.cmbMagaza.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbMagaza.Location = new System.Drawing.Point(700, 12);
            this.cmbMagaza.Name = "cmbMagaza";
            this.cmbMagaza.Size = new System.Drawing.Size(280, 21);
            this.cmbMagaza.TabIndex = 3;
            // lstUrunler
            this.lstUrunler.FormattingEnabled = true;
            this.lstUrunler.HorizontalScrollbar = true;
            this.lstUrunler.Location = new System.Drawing.Point(12, 44);
            this.lstUrunler.Name = "lstUrunler";
            this.lstUrunler.Size = new System.Drawing.Size(408, 251);
            this.lstUrunler.TabIndex = 4;
            this.lstUrunler.SelectedIndexChanged += new System.EventHandler(this.lstUrunler_SelectedIndexChanged);
            // lblSecili
            this.lblSecili.Location = new System.Drawing.Point(12, 300);
            this.lblSecili.Name = "lblSecili";
            this.lblSecili.Size = new System.Drawing.Size(408, 34);
            this.lblSecili.Text = "";
            // picBizim
            this.picBizim.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.picBizim.Location = new System.Drawing.Point(12, 356);
            this.picBizim.Name = "picBizim";
            this.picBizim.Size = new System.Drawing.Size(196, 196);
            this.picBizim.TabStop = false;
            // picAmazon
            this.picAmazon.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.picAmazon.Location = new System.Drawing.Point(224, 356);
            this.picAmazon.Name = "picAmazon";
            this.picAmazon.Size = new System.Drawing.Size(196, 196);
            this.picAmazon.TabStop = false;
            // lblBizim
            this.lblBizim.AutoSize = true;
            this.lblBizim.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblBizim.Location = new System.Drawing.Point(12, 340);
            this.lblBizim.Name = "lblBizim";
            this.lblBizim.Text = "Bizim Ürün";
            // lblAmazonG
            this.lblAmazonG.AutoSize = true;
            this.lblAmazonG.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblAmazonG.Location = new System.Drawing.Point(224, 340);
            this.lblAmazonG.Name = "lblAmazonG";
            this.lblAmazonG.Text = "Amazon Kartı (seçili aday)";
            // btnBarkodlaAra
            this.btnBarkodlaAra.Location = new System.Drawing.Point(436, 44);
            this.btnBarkodlaAra.Name = "btnBarkodlaAra";
            this.btnBarkodlaAra.Size = new System.Drawing.Size(155, 27);
            this.btnBarkodlaAra.TabIndex = 5;
            this.btnBarkodlaAra.Text = "Katalogda Barkodla Ara";
            this.btnBarkodlaAra.UseVisualStyleBackColor = true;
            this.btnBarkodlaAra.Click += new System.EventHandler(this.btnBarkodlaAra_Click);
            // btnAdlaAra
            this.btnAdlaAra.Location = new System.Drawing.Point(597, 44);
            this.btnAdlaAra.Name = "btnAdlaAra";
            this.btnAdlaAra.Size = new System.Drawing.Size(135, 27);
            this.btnAdlaAra.TabIndex = 6;
            this.btnAdlaAra.Text = "Katalogda Adla Ara";
            this.btnAdlaAra.UseVisualStyleBackColor = true;
            this.btnAdlaAra.Click += new System.EventHandler(this.btnAdlaAra_Click);
            // grdAdaylar
            this.grdAdaylar.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grdAdaylar.Location = new System.Drawing.Point(436, 78);
            this.grdAdaylar.Name = "grdAdaylar";
            this.grdAdaylar.Size = new System.Drawing.Size(800, 256);
            this.grdAdaylar.TabIndex = 7;
            // btnEslestir
            this.btnEslestir.BackColor = System.Drawing.Color.SeaGreen;
            this.btnEslestir.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnEslestir.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.btnEslestir.ForeColor = System.Drawing.Color.White;
            this.btnEslestir.Location = new System.Drawing.Point(436, 344);
            this.btnEslestir.Name = "btnEslestir";
            this.btnEslestir.Size = new System.Drawing.Size(220, 32);
            this.btnEslestir.TabIndex = 8;
            this.btnEslestir.Text = "Eşleştir + Teklifi Bas";
            this.btnEslestir.UseVisualStyleBackColor = false;
            this.btnEslestir.Click += new System.EventHandler(this.btnEslestir_Click);
            // btnSadeceKaydet
            this.btnSadeceKaydet.Location = new System.Drawing.Point(662, 344);
            this.btnSadeceKaydet.Name = "btnSadeceKaydet";
            this.btnSadeceKaydet.Size = new System.Drawing.Size(150, 32);
            this.btnSadeceKaydet.TabIndex = 9;
            this.btnSadeceKaydet.Text = "Yalnız Kaydet";
            this.btnSadeceKaydet.UseVisualStyleBackColor = true;
            this.btnSadeceKaydet.Click += new System.EventHandler(this.btnSadeceKaydet_Click);
            // lblTip
            this.lblTip.AutoSize = true;
            this.lblTip.Location = new System.Drawing.Point(436, 396);
            this.lblTip.Name = "lblTip";
            this.lblTip.Text = "Yeni kart tipi:";
            // cmbTip
            this.cmbTip.Location = new System.Drawing.Point(512, 393);
            this.cmbTip.Name = "cmbTip";
            this.cmbTip.Size = new System.Drawing.Size(280, 21);
            this.cmbTip.TabIndex = 10;
            // btnTipOner
            this.btnTipOner.Location = new System.Drawing.Point(798, 391);
            this.btnTipOner.Name = "btnTipOner";
            this.btnTipOner.Size = new System.Drawing.Size(120, 25);
            this.btnTipOner.TabIndex = 11;
            this.btnTipOner.Text = "Amazon'a Tip Sor";
            this.btnTipOner.UseVisualStyleBackColor = true;
            this.btnTipOner.Click += new System.EventHandler(this.btnTipOner_Click);
            // btnYeniKart
            this.btnYeniKart.BackColor = System.Drawing.Color.Chocolate;
            this.btnYeniKart.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnYeniKart.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.btnYeniKart.ForeColor = System.Drawing.Color.White;
            this.btnYeniKart.Location = new System.Drawing.Point(436, 428);
            this.btnYeniKart.Name = "btnYeniKart";
            this.btnYeniKart.Size = new System.Drawing.Size(256, 30);
            this.btnYeniKart.TabIndex = 12;
            this.btnYeniKart.Text = "Yeni Kart Aç (varyantlıysa aile)";
            this.btnYeniKart.UseVisualStyleBackColor = false;
            this.btnYeniKart.Click += new System.EventHandler(this.btnYeniKart_Click);
            // lblDurum
            this.lblDurum.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblDurum.Location = new System.Drawing.Point(436, 470);
            this.lblDurum.Name = "lblDurum";
            this.lblDurum.Size = new System.Drawing.Size(800, 82);
            this.lblDurum.Text = "";
            this.lblDurum.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            // Amazon_manuel_eslestirme
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1248, 566);
            this.Controls.Add(this.lblTedarikci);
            this.Controls.Add(this.cmbTedarikci);
            this.Controls.Add(this.txtUrunAra);
            this.Controls.Add(this.btnUrunAra);
            this.Controls.Add(this.lblMagaza);
            this.Controls.Add(this.cmbMagaza);
            this.Controls.Add(this.lstUrunler);
            this.Controls.Add(this.lblSecili);
            this.Controls.Add(this.picBizim);
            this.Controls.Add(this.picAmazon);
            this.Controls.Add(this.lblBizim);
            this.Controls.Add(this.lblAmazonG);
            this.Controls.Add(this.btnBarkodlaAra);
            this.Controls.Add(this.btnAdlaAra);
            this.Controls.Add(this.grdAdaylar);
            this.Controls.Add(this.btnEslestir);
            this.Controls.Add(this.btnSadeceKaydet);
            this.Controls.Add(this.lblTip);
            this.Controls.Add(this.cmbTip);
            this.Controls.Add(this.btnTipOner);
            this.Controls.Add(this.btnYeniKart);
            this.Controls.Add(this.lblDurum);
            this.Name = "Amazon_manuel_eslestirme";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Amazon - Ürün Bazlı Manuel Eşleştirme (AI'sız)";
            this.Load += new System.EventHandler(this.Amazon_manuel_eslestirme_Load);
            ((System.ComponentModel.ISupportInitialize)(this.picBizim)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picAmazon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grdAdaylar)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lblTedarikci;
        private System.Windows.Forms.ComboBox cmbTedarikci;
        private System.Windows.Forms.TextBox txtUrunAra;
        private System.Windows.Forms.Button btnUrunAra;
        private System.Windows.Forms.Label lblMagaza;
        private System.Windows.Forms.ComboBox cmbMagaza;
        private System.Windows.Forms.ListBox lstUrunler;
        private System.Windows.Forms.Label lblSecili;
        private System.Windows.Forms.PictureBox picBizim;
        private System.Windows.Forms.PictureBox picAmazon;
        private System.Windows.Forms.Label lblBizim;
        private System.Windows.Forms.Label lblAmazonG;
        private System.Windows.Forms.Button btnBarkodlaAra;
        private System.Windows.Forms.Button btnAdlaAra;
        private System.Windows.Forms.DataGridView grdAdaylar;
        private System.Windows.Forms.Button btnEslestir;
        private System.Windows.Forms.Button btnSadeceKaydet;
        private System.Windows.Forms.Label lblTip;
        private System.Windows.Forms.ComboBox cmbTip;
        private System.Windows.Forms.Button btnTipOner;
        private System.Windows.Forms.Button btnYeniKart;
        private System.Windows.Forms.Label lblDurum;
    }
}
