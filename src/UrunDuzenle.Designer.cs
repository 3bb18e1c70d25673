namespace Opencart_Pazaryeri_Entegrasyonu
{
    partial class UrunDuzenle
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UrunDuzenle));
            this.panel1 = new System.Windows.Forms.Panel();
            this.label13 = new System.Windows.Forms.Label();
            this.lblSonGuncelleme = new System.Windows.Forms.Label();
            this.lblVaryantBilgi = new System.Windows.Forms.Label();
            this.txtKaynakAdi = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txtUrunKodu = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.kategori_yolu_kilitle = new System.Windows.Forms.CheckBox();
            this.marka_kilitle = new System.Windows.Forms.CheckBox();
            this.urun_adi_kilitle = new System.Windows.Forms.CheckBox();
            this.txtKategoriPath = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.txtMarka = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.txtUrunAdi = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.tabPage5 = new System.Windows.Forms.TabPage();
            this.panel4 = new System.Windows.Forms.Panel();
            this.panel3 = new System.Windows.Forms.Panel();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.aciklama_kilitle = new System.Windows.Forms.CheckBox();
            this.wvOnizleme = new Microsoft.Web.WebView2.WinForms.WebView2();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.desi_kilitle = new System.Windows.Forms.CheckBox();
            this.kdv_orani_kilitle = new System.Windows.Forms.CheckBox();
            this.stok_kilitle = new System.Windows.Forms.CheckBox();
            this.liste_fiyati_kilitle = new System.Windows.Forms.CheckBox();
            this.alis_fiyati_kilitle = new System.Windows.Forms.CheckBox();
            this.numDesi = new System.Windows.Forms.NumericUpDown();
            this.label11 = new System.Windows.Forms.Label();
            this.txtBarkod = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.cmbKdv = new System.Windows.Forms.ComboBox();
            this.label9 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.numStok = new System.Windows.Forms.NumericUpDown();
            this.numPiyasaFiyati = new System.Windows.Forms.NumericUpDown();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.numFiyat = new System.Windows.Forms.NumericUpDown();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.resim10_kilitle = new System.Windows.Forms.CheckBox();
            this.resim9_kilitle = new System.Windows.Forms.CheckBox();
            this.resim8_kilitle = new System.Windows.Forms.CheckBox();
            this.resim7_kilitle = new System.Windows.Forms.CheckBox();
            this.resim6_kilitle = new System.Windows.Forms.CheckBox();
            this.resim5_kilitle = new System.Windows.Forms.CheckBox();
            this.resim4_kilitle = new System.Windows.Forms.CheckBox();
            this.resim3_kilitle = new System.Windows.Forms.CheckBox();
            this.resim2_kilitle = new System.Windows.Forms.CheckBox();
            this.resim1_kilitle = new System.Windows.Forms.CheckBox();
            this.txtResim10 = new System.Windows.Forms.TextBox();
            this.label22 = new System.Windows.Forms.Label();
            this.txtResim9 = new System.Windows.Forms.TextBox();
            this.label21 = new System.Windows.Forms.Label();
            this.txtResim8 = new System.Windows.Forms.TextBox();
            this.label20 = new System.Windows.Forms.Label();
            this.txtResim7 = new System.Windows.Forms.TextBox();
            this.label19 = new System.Windows.Forms.Label();
            this.txtResim6 = new System.Windows.Forms.TextBox();
            this.label18 = new System.Windows.Forms.Label();
            this.txtResim5 = new System.Windows.Forms.TextBox();
            this.label17 = new System.Windows.Forms.Label();
            this.txtResim4 = new System.Windows.Forms.TextBox();
            this.label16 = new System.Windows.Forms.Label();
            this.txtResim3 = new System.Windows.Forms.TextBox();
            this.label15 = new System.Windows.Forms.Label();
            this.txtResim2 = new System.Windows.Forms.TextBox();
            this.label14 = new System.Windows.Forms.Label();
            this.txtResim1 = new System.Windows.Forms.TextBox();
            this.label12 = new System.Windows.Forms.Label();
            this.tabPage4 = new System.Windows.Forms.TabPage();
            this.dgvVaryantlar = new System.Windows.Forms.DataGridView();
            this.panel2 = new System.Windows.Forms.Panel();
            this.btnIptal = new System.Windows.Forms.Button();
            this.btnKaydet = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage5.SuspendLayout();
            this.panel4.SuspendLayout();
            this.panel3.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.wvOnizleme)).BeginInit();
            this.tabPage2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numDesi)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numStok)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numPiyasaFiyati)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numFiyat)).BeginInit();
            this.tabPage3.SuspendLayout();
            this.tabPage4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvVaryantlar)).BeginInit();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.SystemColors.ControlLight;
            this.panel1.Controls.Add(this.label13);
            this.panel1.Controls.Add(this.lblSonGuncelleme);
            this.panel1.Controls.Add(this.lblVaryantBilgi);
            this.panel1.Controls.Add(this.txtKaynakAdi);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.txtUrunKodu);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(784, 80);
            this.panel1.TabIndex = 0;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(344, 31);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(79, 13);
            this.label13.TabIndex = 6;
            this.label13.Text = "Varyant Sayısı :";
            // 
            // lblSonGuncelleme
            // 
            this.lblSonGuncelleme.AutoSize = true;
            this.lblSonGuncelleme.Location = new System.Drawing.Point(344, 56);
            this.lblSonGuncelleme.Name = "lblSonGuncelleme";
            this.lblSonGuncelleme.Size = new System.Drawing.Size(85, 13);
            this.lblSonGuncelleme.TabIndex = 5;
            this.lblSonGuncelleme.Text = "Son Güncelleme";
            // 
            // lblVaryantBilgi
            // 
            this.lblVaryantBilgi.AutoSize = true;
            this.lblVaryantBilgi.Location = new System.Drawing.Point(429, 31);
            this.lblVaryantBilgi.Name = "lblVaryantBilgi";
            this.lblVaryantBilgi.Size = new System.Drawing.Size(13, 13);
            this.lblVaryantBilgi.TabIndex = 4;
            this.lblVaryantBilgi.Text = "0";
            // 
            // txtKaynakAdi
            // 
            this.txtKaynakAdi.Location = new System.Drawing.Point(93, 53);
            this.txtKaynakAdi.Name = "txtKaynakAdi";
            this.txtKaynakAdi.ReadOnly = true;
            this.txtKaynakAdi.Size = new System.Drawing.Size(199, 20);
            this.txtKaynakAdi.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(13, 53);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(57, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Tedarikçi :";
            // 
            // txtUrunKodu
            // 
            this.txtUrunKodu.Location = new System.Drawing.Point(93, 24);
            this.txtUrunKodu.Name = "txtUrunKodu";
            this.txtUrunKodu.ReadOnly = true;
            this.txtUrunKodu.Size = new System.Drawing.Size(199, 20);
            this.txtUrunKodu.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(64, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Ürün Kodu :";
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage5);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Controls.Add(this.tabPage4);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 80);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(784, 442);
            this.tabControl1.TabIndex = 1;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.kategori_yolu_kilitle);
            this.tabPage1.Controls.Add(this.marka_kilitle);
            this.tabPage1.Controls.Add(this.urun_adi_kilitle);
            this.tabPage1.Controls.Add(this.txtKategoriPath);
            this.tabPage1.Controls.Add(this.label5);
            this.tabPage1.Controls.Add(this.txtMarka);
            this.tabPage1.Controls.Add(this.label4);
            this.tabPage1.Controls.Add(this.txtUrunAdi);
            this.tabPage1.Controls.Add(this.label3);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(776, 416);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Genel Bilgiler";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // kategori_yolu_kilitle
            // 
            this.kategori_yolu_kilitle.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.kategori_yolu_kilitle.AutoSize = true;
            this.kategori_yolu_kilitle.Location = new System.Drawing.Point(583, 69);
            this.kategori_yolu_kilitle.Name = "kategori_yolu_kilitle";
            this.kategori_yolu_kilitle.Size = new System.Drawing.Size(50, 17);
            this.kategori_yolu_kilitle.TabIndex = 8;
            this.kategori_yolu_kilitle.Text = "Kilitle";
            this.kategori_yolu_kilitle.UseVisualStyleBackColor = true;
            // 
            // marka_kilitle
            // 
            this.marka_kilitle.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.marka_kilitle.AutoSize = true;
            this.marka_kilitle.Location = new System.Drawing.Point(584, 44);
            this.marka_kilitle.Name = "marka_kilitle";
            this.marka_kilitle.Size = new System.Drawing.Size(50, 17);
            this.marka_kilitle.TabIndex = 7;
            this.marka_kilitle.Text = "Kilitle";
            this.marka_kilitle.UseVisualStyleBackColor = true;
            // 
            // urun_adi_kilitle
            // 
            this.urun_adi_kilitle.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.urun_adi_kilitle.AutoSize = true;
            this.urun_adi_kilitle.Location = new System.Drawing.Point(584, 17);
            this.urun_adi_kilitle.Name = "urun_adi_kilitle";
            this.urun_adi_kilitle.Size = new System.Drawing.Size(50, 17);
            this.urun_adi_kilitle.TabIndex = 6;
            this.urun_adi_kilitle.Text = "Kilitle";
            this.urun_adi_kilitle.UseVisualStyleBackColor = true;
            // 
            // txtKategoriPath
            // 
            this.txtKategoriPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtKategoriPath.Location = new System.Drawing.Point(122, 67);
            this.txtKategoriPath.Name = "txtKategoriPath";
            this.txtKategoriPath.Size = new System.Drawing.Size(455, 20);
            this.txtKategoriPath.TabIndex = 5;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(25, 67);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(76, 13);
            this.label5.TabIndex = 4;
            this.label5.Text = "Kategori Yolu :";
            // 
            // txtMarka
            // 
            this.txtMarka.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMarka.Location = new System.Drawing.Point(122, 41);
            this.txtMarka.Name = "txtMarka";
            this.txtMarka.Size = new System.Drawing.Size(455, 20);
            this.txtMarka.TabIndex = 3;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(25, 51);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(43, 13);
            this.label4.TabIndex = 2;
            this.label4.Text = "Marka :";
            // 
            // txtUrunAdi
            // 
            this.txtUrunAdi.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtUrunAdi.Location = new System.Drawing.Point(122, 15);
            this.txtUrunAdi.Multiline = true;
            this.txtUrunAdi.Name = "txtUrunAdi";
            this.txtUrunAdi.Size = new System.Drawing.Size(455, 20);
            this.txtUrunAdi.TabIndex = 1;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(22, 18);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(54, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "Ürün Adı :";
            // 
            // tabPage5
            // 
            this.tabPage5.Controls.Add(this.panel4);
            this.tabPage5.Location = new System.Drawing.Point(4, 22);
            this.tabPage5.Name = "tabPage5";
            this.tabPage5.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage5.Size = new System.Drawing.Size(776, 416);
            this.tabPage5.TabIndex = 4;
            this.tabPage5.Text = "Ürün Açıklaması";
            this.tabPage5.UseVisualStyleBackColor = true;
            // 
            // panel4
            // 
            this.panel4.Controls.Add(this.panel3);
            this.panel4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel4.Location = new System.Drawing.Point(3, 3);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(770, 410);
            this.panel4.TabIndex = 3;
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.tableLayoutPanel1);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel3.Location = new System.Drawing.Point(0, 0);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(770, 410);
            this.panel3.TabIndex = 3;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel2, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.wvOnizleme, 0, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 92.07921F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 7.920792F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(770, 410);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 2;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel2.Controls.Add(this.aciklama_kilitle, 1, 0);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(3, 381);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 1;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(764, 26);
            this.tableLayoutPanel2.TabIndex = 1;
            // 
            // aciklama_kilitle
            // 
            this.aciklama_kilitle.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.aciklama_kilitle.AutoSize = true;
            this.aciklama_kilitle.Location = new System.Drawing.Point(658, 6);
            this.aciklama_kilitle.Name = "aciklama_kilitle";
            this.aciklama_kilitle.Size = new System.Drawing.Size(103, 17);
            this.aciklama_kilitle.TabIndex = 0;
            this.aciklama_kilitle.Text = "Açıklamayı Kilitle";
            this.aciklama_kilitle.UseVisualStyleBackColor = true;
            // 
            // wvOnizleme
            // 
            this.wvOnizleme.AllowExternalDrop = true;
            this.wvOnizleme.CreationProperties = null;
            this.wvOnizleme.DefaultBackgroundColor = System.Drawing.Color.White;
            this.wvOnizleme.Dock = System.Windows.Forms.DockStyle.Fill;
            this.wvOnizleme.Location = new System.Drawing.Point(3, 3);
            this.wvOnizleme.Name = "wvOnizleme";
            this.wvOnizleme.Size = new System.Drawing.Size(764, 371);
            this.wvOnizleme.TabIndex = 0;
            this.wvOnizleme.ZoomFactor = 1D;
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.desi_kilitle);
            this.tabPage2.Controls.Add(this.kdv_orani_kilitle);
            this.tabPage2.Controls.Add(this.stok_kilitle);
            this.tabPage2.Controls.Add(this.liste_fiyati_kilitle);
            this.tabPage2.Controls.Add(this.alis_fiyati_kilitle);
            this.tabPage2.Controls.Add(this.numDesi);
            this.tabPage2.Controls.Add(this.label11);
            this.tabPage2.Controls.Add(this.txtBarkod);
            this.tabPage2.Controls.Add(this.label10);
            this.tabPage2.Controls.Add(this.cmbKdv);
            this.tabPage2.Controls.Add(this.label9);
            this.tabPage2.Controls.Add(this.label8);
            this.tabPage2.Controls.Add(this.numStok);
            this.tabPage2.Controls.Add(this.numPiyasaFiyati);
            this.tabPage2.Controls.Add(this.label7);
            this.tabPage2.Controls.Add(this.label6);
            this.tabPage2.Controls.Add(this.numFiyat);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(776, 416);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Fiyat ve Stok";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // desi_kilitle
            // 
            this.desi_kilitle.AutoSize = true;
            this.desi_kilitle.Location = new System.Drawing.Point(368, 238);
            this.desi_kilitle.Name = "desi_kilitle";
            this.desi_kilitle.Size = new System.Drawing.Size(50, 17);
            this.desi_kilitle.TabIndex = 16;
            this.desi_kilitle.Text = "Kilitle";
            this.desi_kilitle.UseVisualStyleBackColor = true;
            // 
            // kdv_orani_kilitle
            // 
            this.kdv_orani_kilitle.AutoSize = true;
            this.kdv_orani_kilitle.Location = new System.Drawing.Point(368, 155);
            this.kdv_orani_kilitle.Name = "kdv_orani_kilitle";
            this.kdv_orani_kilitle.Size = new System.Drawing.Size(50, 17);
            this.kdv_orani_kilitle.TabIndex = 15;
            this.kdv_orani_kilitle.Text = "Kilitle";
            this.kdv_orani_kilitle.UseVisualStyleBackColor = true;
            // 
            // stok_kilitle
            // 
            this.stok_kilitle.AutoSize = true;
            this.stok_kilitle.Location = new System.Drawing.Point(373, 122);
            this.stok_kilitle.Name = "stok_kilitle";
            this.stok_kilitle.Size = new System.Drawing.Size(50, 17);
            this.stok_kilitle.TabIndex = 14;
            this.stok_kilitle.Text = "Kilitle";
            this.stok_kilitle.UseVisualStyleBackColor = true;
            // 
            // liste_fiyati_kilitle
            // 
            this.liste_fiyati_kilitle.AutoSize = true;
            this.liste_fiyati_kilitle.Location = new System.Drawing.Point(367, 79);
            this.liste_fiyati_kilitle.Name = "liste_fiyati_kilitle";
            this.liste_fiyati_kilitle.Size = new System.Drawing.Size(50, 17);
            this.liste_fiyati_kilitle.TabIndex = 13;
            this.liste_fiyati_kilitle.Text = "Kilitle";
            this.liste_fiyati_kilitle.UseVisualStyleBackColor = true;
            // 
            // alis_fiyati_kilitle
            // 
            this.alis_fiyati_kilitle.AutoSize = true;
            this.alis_fiyati_kilitle.Location = new System.Drawing.Point(368, 43);
            this.alis_fiyati_kilitle.Name = "alis_fiyati_kilitle";
            this.alis_fiyati_kilitle.Size = new System.Drawing.Size(50, 17);
            this.alis_fiyati_kilitle.TabIndex = 12;
            this.alis_fiyati_kilitle.Text = "Kilitle";
            this.alis_fiyati_kilitle.UseVisualStyleBackColor = true;
            // 
            // numDesi
            // 
            this.numDesi.Location = new System.Drawing.Point(116, 235);
            this.numDesi.Maximum = new decimal(new int[] {
            99999999,
            0,
            0,
            0});
            this.numDesi.Name = "numDesi";
            this.numDesi.Size = new System.Drawing.Size(237, 20);
            this.numDesi.TabIndex = 11;
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(13, 237);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(34, 13);
            this.label11.TabIndex = 10;
            this.label11.Text = "Desi :";
            // 
            // txtBarkod
            // 
            this.txtBarkod.Location = new System.Drawing.Point(116, 192);
            this.txtBarkod.Name = "txtBarkod";
            this.txtBarkod.ReadOnly = true;
            this.txtBarkod.Size = new System.Drawing.Size(237, 20);
            this.txtBarkod.TabIndex = 9;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(13, 199);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(47, 13);
            this.label10.TabIndex = 8;
            this.label10.Text = "Barkod :";
            // 
            // cmbKdv
            // 
            this.cmbKdv.FormattingEnabled = true;
            this.cmbKdv.Items.AddRange(new object[] {
            "0",
            "1",
            "10",
            "20"});
            this.cmbKdv.Location = new System.Drawing.Point(116, 153);
            this.cmbKdv.Name = "cmbKdv";
            this.cmbKdv.Size = new System.Drawing.Size(237, 21);
            this.cmbKdv.TabIndex = 7;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(13, 161);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(80, 13);
            this.label9.TabIndex = 6;
            this.label9.Text = "KDV Oranı (%) :";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(13, 121);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(65, 13);
            this.label8.TabIndex = 5;
            this.label8.Text = "Stok Adedi :";
            // 
            // numStok
            // 
            this.numStok.Location = new System.Drawing.Point(116, 119);
            this.numStok.Maximum = new decimal(new int[] {
            99999999,
            0,
            0,
            0});
            this.numStok.Name = "numStok";
            this.numStok.Size = new System.Drawing.Size(237, 20);
            this.numStok.TabIndex = 4;
            // 
            // numPiyasaFiyati
            // 
            this.numPiyasaFiyati.DecimalPlaces = 2;
            this.numPiyasaFiyati.Location = new System.Drawing.Point(116, 78);
            this.numPiyasaFiyati.Maximum = new decimal(new int[] {
            99999999,
            0,
            0,
            0});
            this.numPiyasaFiyati.Name = "numPiyasaFiyati";
            this.numPiyasaFiyati.Size = new System.Drawing.Size(237, 20);
            this.numPiyasaFiyati.TabIndex = 3;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(10, 80);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(62, 13);
            this.label7.TabIndex = 2;
            this.label7.Text = "Liste Fiyatı :";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(10, 44);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(56, 13);
            this.label6.TabIndex = 1;
            this.label6.Text = "Alış Fiyatı :";
            // 
            // numFiyat
            // 
            this.numFiyat.DecimalPlaces = 2;
            this.numFiyat.Location = new System.Drawing.Point(116, 42);
            this.numFiyat.Maximum = new decimal(new int[] {
            99999999,
            0,
            0,
            0});
            this.numFiyat.Name = "numFiyat";
            this.numFiyat.Size = new System.Drawing.Size(237, 20);
            this.numFiyat.TabIndex = 0;
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.resim10_kilitle);
            this.tabPage3.Controls.Add(this.resim9_kilitle);
            this.tabPage3.Controls.Add(this.resim8_kilitle);
            this.tabPage3.Controls.Add(this.resim7_kilitle);
            this.tabPage3.Controls.Add(this.resim6_kilitle);
            this.tabPage3.Controls.Add(this.resim5_kilitle);
            this.tabPage3.Controls.Add(this.resim4_kilitle);
            this.tabPage3.Controls.Add(this.resim3_kilitle);
            this.tabPage3.Controls.Add(this.resim2_kilitle);
            this.tabPage3.Controls.Add(this.resim1_kilitle);
            this.tabPage3.Controls.Add(this.txtResim10);
            this.tabPage3.Controls.Add(this.label22);
            this.tabPage3.Controls.Add(this.txtResim9);
            this.tabPage3.Controls.Add(this.label21);
            this.tabPage3.Controls.Add(this.txtResim8);
            this.tabPage3.Controls.Add(this.label20);
            this.tabPage3.Controls.Add(this.txtResim7);
            this.tabPage3.Controls.Add(this.label19);
            this.tabPage3.Controls.Add(this.txtResim6);
            this.tabPage3.Controls.Add(this.label18);
            this.tabPage3.Controls.Add(this.txtResim5);
            this.tabPage3.Controls.Add(this.label17);
            this.tabPage3.Controls.Add(this.txtResim4);
            this.tabPage3.Controls.Add(this.label16);
            this.tabPage3.Controls.Add(this.txtResim3);
            this.tabPage3.Controls.Add(this.label15);
            this.tabPage3.Controls.Add(this.txtResim2);
            this.tabPage3.Controls.Add(this.label14);
            this.tabPage3.Controls.Add(this.txtResim1);
            this.tabPage3.Controls.Add(this.label12);
            this.tabPage3.Location = new System.Drawing.Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage3.Size = new System.Drawing.Size(776, 416);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "Ürün Resimleri";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // resim10_kilitle
            // 
            this.resim10_kilitle.AutoSize = true;
            this.resim10_kilitle.Location = new System.Drawing.Point(669, 261);
            this.resim10_kilitle.Name = "resim10_kilitle";
            this.resim10_kilitle.Size = new System.Drawing.Size(50, 17);
            this.resim10_kilitle.TabIndex = 29;
            this.resim10_kilitle.Text = "Kilitle";
            this.resim10_kilitle.UseVisualStyleBackColor = true;
            // 
            // resim9_kilitle
            // 
            this.resim9_kilitle.AutoSize = true;
            this.resim9_kilitle.Location = new System.Drawing.Point(669, 235);
            this.resim9_kilitle.Name = "resim9_kilitle";
            this.resim9_kilitle.Size = new System.Drawing.Size(50, 17);
            this.resim9_kilitle.TabIndex = 28;
            this.resim9_kilitle.Text = "Kilitle";
            this.resim9_kilitle.UseVisualStyleBackColor = true;
            // 
            // resim8_kilitle
            // 
            this.resim8_kilitle.AutoSize = true;
            this.resim8_kilitle.Location = new System.Drawing.Point(669, 209);
            this.resim8_kilitle.Name = "resim8_kilitle";
            this.resim8_kilitle.Size = new System.Drawing.Size(50, 17);
            this.resim8_kilitle.TabIndex = 27;
            this.resim8_kilitle.Text = "Kilitle";
            this.resim8_kilitle.UseVisualStyleBackColor = true;
            // 
            // resim7_kilitle
            // 
            this.resim7_kilitle.AutoSize = true;
            this.resim7_kilitle.Location = new System.Drawing.Point(669, 182);
            this.resim7_kilitle.Name = "resim7_kilitle";
            this.resim7_kilitle.Size = new System.Drawing.Size(50, 17);
            this.resim7_kilitle.TabIndex = 26;
            this.resim7_kilitle.Text = "Kilitle";
            this.resim7_kilitle.UseVisualStyleBackColor = true;
            // 
            // resim6_kilitle
            // 
            this.resim6_kilitle.AutoSize = true;
            this.resim6_kilitle.Location = new System.Drawing.Point(669, 156);
            this.resim6_kilitle.Name = "resim6_kilitle";
            this.resim6_kilitle.Size = new System.Drawing.Size(50, 17);
            this.resim6_kilitle.TabIndex = 25;
            this.resim6_kilitle.Text = "Kilitle";
            this.resim6_kilitle.UseVisualStyleBackColor = true;
            // 
            // resim5_kilitle
            // 
            this.resim5_kilitle.AutoSize = true;
            this.resim5_kilitle.Location = new System.Drawing.Point(669, 131);
            this.resim5_kilitle.Name = "resim5_kilitle";
            this.resim5_kilitle.Size = new System.Drawing.Size(50, 17);
            this.resim5_kilitle.TabIndex = 24;
            this.resim5_kilitle.Text = "Kilitle";
            this.resim5_kilitle.UseVisualStyleBackColor = true;
            // 
            // resim4_kilitle
            // 
            this.resim4_kilitle.AutoSize = true;
            this.resim4_kilitle.Location = new System.Drawing.Point(669, 105);
            this.resim4_kilitle.Name = "resim4_kilitle";
            this.resim4_kilitle.Size = new System.Drawing.Size(50, 17);
            this.resim4_kilitle.TabIndex = 23;
            this.resim4_kilitle.Text = "Kilitle";
            this.resim4_kilitle.UseVisualStyleBackColor = true;
            // 
            // resim3_kilitle
            // 
            this.resim3_kilitle.AutoSize = true;
            this.resim3_kilitle.Location = new System.Drawing.Point(669, 79);
            this.resim3_kilitle.Name = "resim3_kilitle";
            this.resim3_kilitle.Size = new System.Drawing.Size(50, 17);
            this.resim3_kilitle.TabIndex = 22;
            this.resim3_kilitle.Text = "Kilitle";
            this.resim3_kilitle.UseVisualStyleBackColor = true;
            // 
            // resim2_kilitle
            // 
            this.resim2_kilitle.AutoSize = true;
            this.resim2_kilitle.Location = new System.Drawing.Point(669, 53);
            this.resim2_kilitle.Name = "resim2_kilitle";
            this.resim2_kilitle.Size = new System.Drawing.Size(50, 17);
            this.resim2_kilitle.TabIndex = 21;
            this.resim2_kilitle.Text = "Kilitle";
            this.resim2_kilitle.UseVisualStyleBackColor = true;
            // 
            // resim1_kilitle
            // 
            this.resim1_kilitle.AutoSize = true;
            this.resim1_kilitle.Location = new System.Drawing.Point(669, 26);
            this.resim1_kilitle.Name = "resim1_kilitle";
            this.resim1_kilitle.Size = new System.Drawing.Size(50, 17);
            this.resim1_kilitle.TabIndex = 20;
            this.resim1_kilitle.Text = "Kilitle";
            this.resim1_kilitle.UseVisualStyleBackColor = true;
            // 
            // txtResim10
            // 
            this.txtResim10.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtResim10.Location = new System.Drawing.Point(148, 258);
            this.txtResim10.Name = "txtResim10";
            this.txtResim10.Size = new System.Drawing.Size(515, 20);
            this.txtResim10.TabIndex = 19;
            // 
            // label22
            // 
            this.label22.AutoSize = true;
            this.label22.Location = new System.Drawing.Point(9, 261);
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size(57, 13);
            this.label22.TabIndex = 18;
            this.label22.Text = "Resim 10 :";
            // 
            // txtResim9
            // 
            this.txtResim9.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtResim9.Location = new System.Drawing.Point(148, 232);
            this.txtResim9.Name = "txtResim9";
            this.txtResim9.Size = new System.Drawing.Size(515, 20);
            this.txtResim9.TabIndex = 17;
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(9, 235);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(51, 13);
            this.label21.TabIndex = 16;
            this.label21.Text = "Resim 9 :";
            // 
            // txtResim8
            // 
            this.txtResim8.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtResim8.Location = new System.Drawing.Point(148, 206);
            this.txtResim8.Name = "txtResim8";
            this.txtResim8.Size = new System.Drawing.Size(515, 20);
            this.txtResim8.TabIndex = 15;
            // 
            // label20
            // 
            this.label20.AutoSize = true;
            this.label20.Location = new System.Drawing.Point(9, 209);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(51, 13);
            this.label20.TabIndex = 14;
            this.label20.Text = "Resim 8 :";
            // 
            // txtResim7
            // 
            this.txtResim7.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtResim7.Location = new System.Drawing.Point(148, 180);
            this.txtResim7.Name = "txtResim7";
            this.txtResim7.Size = new System.Drawing.Size(515, 20);
            this.txtResim7.TabIndex = 13;
            // 
            // label19
            // 
            this.label19.AutoSize = true;
            this.label19.Location = new System.Drawing.Point(9, 183);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(51, 13);
            this.label19.TabIndex = 12;
            this.label19.Text = "Resim 7 :";
            // 
            // txtResim6
            // 
            this.txtResim6.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtResim6.Location = new System.Drawing.Point(148, 154);
            this.txtResim6.Name = "txtResim6";
            this.txtResim6.Size = new System.Drawing.Size(515, 20);
            this.txtResim6.TabIndex = 11;
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(9, 157);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(51, 13);
            this.label18.TabIndex = 10;
            this.label18.Text = "Resim 6 :";
            // 
            // txtResim5
            // 
            this.txtResim5.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtResim5.Location = new System.Drawing.Point(148, 128);
            this.txtResim5.Name = "txtResim5";
            this.txtResim5.Size = new System.Drawing.Size(515, 20);
            this.txtResim5.TabIndex = 9;
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(9, 131);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(51, 13);
            this.label17.TabIndex = 8;
            this.label17.Text = "Resim 5 :";
            // 
            // txtResim4
            // 
            this.txtResim4.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtResim4.Location = new System.Drawing.Point(148, 102);
            this.txtResim4.Name = "txtResim4";
            this.txtResim4.Size = new System.Drawing.Size(515, 20);
            this.txtResim4.TabIndex = 7;
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(9, 105);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(51, 13);
            this.label16.TabIndex = 6;
            this.label16.Text = "Resim 4 :";
            // 
            // txtResim3
            // 
            this.txtResim3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtResim3.Location = new System.Drawing.Point(148, 76);
            this.txtResim3.Name = "txtResim3";
            this.txtResim3.Size = new System.Drawing.Size(515, 20);
            this.txtResim3.TabIndex = 5;
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(9, 79);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(51, 13);
            this.label15.TabIndex = 4;
            this.label15.Text = "Resim 3 :";
            // 
            // txtResim2
            // 
            this.txtResim2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtResim2.Location = new System.Drawing.Point(148, 50);
            this.txtResim2.Name = "txtResim2";
            this.txtResim2.Size = new System.Drawing.Size(515, 20);
            this.txtResim2.TabIndex = 3;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(9, 53);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(51, 13);
            this.label14.TabIndex = 2;
            this.label14.Text = "Resim 2 :";
            // 
            // txtResim1
            // 
            this.txtResim1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtResim1.Location = new System.Drawing.Point(148, 24);
            this.txtResim1.Name = "txtResim1";
            this.txtResim1.Size = new System.Drawing.Size(515, 20);
            this.txtResim1.TabIndex = 1;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(9, 27);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(133, 13);
            this.label12.TabIndex = 0;
            this.label12.Text = "Ürün Kapak Resmi (URL) :";
            // 
            // tabPage4
            // 
            this.tabPage4.Controls.Add(this.dgvVaryantlar);
            this.tabPage4.Location = new System.Drawing.Point(4, 22);
            this.tabPage4.Name = "tabPage4";
            this.tabPage4.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage4.Size = new System.Drawing.Size(776, 416);
            this.tabPage4.TabIndex = 3;
            this.tabPage4.Text = "Varyant Bilgileri";
            this.tabPage4.UseVisualStyleBackColor = true;
            // 
            // dgvVaryantlar
            // 
            this.dgvVaryantlar.AllowUserToAddRows = false;
            this.dgvVaryantlar.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvVaryantlar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvVaryantlar.Location = new System.Drawing.Point(3, 3);
            this.dgvVaryantlar.Name = "dgvVaryantlar";
            this.dgvVaryantlar.Size = new System.Drawing.Size(770, 410);
            this.dgvVaryantlar.TabIndex = 0;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.btnIptal);
            this.panel2.Controls.Add(this.btnKaydet);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel2.Location = new System.Drawing.Point(0, 522);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(784, 39);
            this.panel2.TabIndex = 2;
            // 
            // btnIptal
            // 
            this.btnIptal.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnIptal.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnIptal.Location = new System.Drawing.Point(706, 10);
            this.btnIptal.Name = "btnIptal";
            this.btnIptal.Size = new System.Drawing.Size(75, 23);
            this.btnIptal.TabIndex = 1;
            this.btnIptal.Text = "İptal";
            this.btnIptal.UseVisualStyleBackColor = true;
            // 
            // btnKaydet
            // 
            this.btnKaydet.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnKaydet.Location = new System.Drawing.Point(625, 10);
            this.btnKaydet.Name = "btnKaydet";
            this.btnKaydet.Size = new System.Drawing.Size(75, 23);
            this.btnKaydet.TabIndex = 0;
            this.btnKaydet.Text = "Kaydet";
            this.btnKaydet.UseVisualStyleBackColor = true;
            this.btnKaydet.Click += new System.EventHandler(this.btnKaydet_Click);
            // 
            // UrunDuzenle
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 561);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UrunDuzenle";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Ürün Düzenleme Paneli";
            this.Load += new System.EventHandler(this.UrunDuzenle_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.tabPage5.ResumeLayout(false);
            this.panel4.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.wvOnizleme)).EndInit();
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numDesi)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numStok)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numPiyasaFiyati)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numFiyat)).EndInit();
            this.tabPage3.ResumeLayout(false);
            this.tabPage3.PerformLayout();
            this.tabPage4.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvVaryantlar)).EndInit();
            this.panel2.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.TextBox txtUrunKodu;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lblSonGuncelleme;
        private System.Windows.Forms.Label lblVaryantBilgi;
        private System.Windows.Forms.TextBox txtKaynakAdi;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Button btnIptal;
        private System.Windows.Forms.Button btnKaydet;
        private System.Windows.Forms.TextBox txtKategoriPath;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox txtMarka;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox txtUrunAdi;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.NumericUpDown numStok;
        private System.Windows.Forms.NumericUpDown numPiyasaFiyati;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.NumericUpDown numFiyat;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.TextBox txtBarkod;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.ComboBox cmbKdv;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.NumericUpDown numDesi;
        private System.Windows.Forms.TextBox txtResim1;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.TabPage tabPage4;
        private System.Windows.Forms.DataGridView dgvVaryantlar;
        private System.Windows.Forms.TabPage tabPage5;
        private Microsoft.Web.WebView2.WinForms.WebView2 wvOnizleme;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.TextBox txtResim10;
        private System.Windows.Forms.Label label22;
        private System.Windows.Forms.TextBox txtResim9;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.TextBox txtResim8;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.TextBox txtResim7;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.TextBox txtResim6;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.TextBox txtResim5;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.TextBox txtResim4;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.TextBox txtResim3;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.TextBox txtResim2;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.CheckBox urun_adi_kilitle;
        private System.Windows.Forms.CheckBox marka_kilitle;
        private System.Windows.Forms.CheckBox kategori_yolu_kilitle;
        private System.Windows.Forms.Panel panel4;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.CheckBox aciklama_kilitle;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.CheckBox alis_fiyati_kilitle;
        private System.Windows.Forms.CheckBox desi_kilitle;
        private System.Windows.Forms.CheckBox kdv_orani_kilitle;
        private System.Windows.Forms.CheckBox stok_kilitle;
        private System.Windows.Forms.CheckBox liste_fiyati_kilitle;
        private System.Windows.Forms.CheckBox resim10_kilitle;
        private System.Windows.Forms.CheckBox resim9_kilitle;
        private System.Windows.Forms.CheckBox resim8_kilitle;
        private System.Windows.Forms.CheckBox resim7_kilitle;
        private System.Windows.Forms.CheckBox resim6_kilitle;
        private System.Windows.Forms.CheckBox resim5_kilitle;
        private System.Windows.Forms.CheckBox resim4_kilitle;
        private System.Windows.Forms.CheckBox resim3_kilitle;
        private System.Windows.Forms.CheckBox resim2_kilitle;
        private System.Windows.Forms.CheckBox resim1_kilitle;
    }
}
