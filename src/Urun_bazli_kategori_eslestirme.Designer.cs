namespace Opencart_Pazaryeri_Entegrasyonu
{
    partial class Urun_bazli_kategori_eslestirme
    {
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(
                typeof(Urun_bazli_kategori_eslestirme));

            textBox1 = new System.Windows.Forms.TextBox();
            richTextBox1 = new System.Windows.Forms.RichTextBox();
            comboBox1 = new System.Windows.Forms.ComboBox();
            comboBox2 = new System.Windows.Forms.ComboBox();
            textBox2 = new System.Windows.Forms.TextBox();
            button1 = new System.Windows.Forms.Button();
            label1 = new System.Windows.Forms.Label();
            label2 = new System.Windows.Forms.Label();
            label3 = new System.Windows.Forms.Label();
            comboBox3 = new System.Windows.Forms.ComboBox();
            label4 = new System.Windows.Forms.Label();
            dataGridView1 = new System.Windows.Forms.DataGridView();

            grdLog = new System.Windows.Forms.DataGridView();

            btnMarkaAyarlari = new System.Windows.Forms.Button();
            lblTedarikciListe = new System.Windows.Forms.Label();
            chkTedarikciler = new System.Windows.Forms.CheckedListBox();
            btnEslesenler = new System.Windows.Forms.Button();

            btnFiltreAyarlari = new System.Windows.Forms.Button();
            lblSayac = new System.Windows.Forms.Label();
            button2 = new System.Windows.Forms.Button();
            button4 = new System.Windows.Forms.Button();
            button5 = new System.Windows.Forms.Button();
            lblBakiye = new System.Windows.Forms.Label();
            label5 = new System.Windows.Forms.Label();
            label6 = new System.Windows.Forms.Label();
            comboBox4 = new System.Windows.Forms.ComboBox();
            checkedListBoxMagazalar = new System.Windows.Forms.CheckedListBox();
            btnSeciliMagazalaraGonder = new System.Windows.Forms.Button();
            btnSeciliUrunuGonder = new System.Windows.Forms.Button();
            button3 = new System.Windows.Forms.Button();
            button6 = new System.Windows.Forms.Button();
            button7 = new System.Windows.Forms.Button();
            button8 = new System.Windows.Forms.Button();
            button9 = new System.Windows.Forms.Button();
            button10 = new System.Windows.Forms.Button();
            button11 = new System.Windows.Forms.Button();
            button12 = new System.Windows.Forms.Button();
            tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();

            ((System.ComponentModel.ISupportInitialize)(dataGridView1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(grdLog)).BeginInit();
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();

            //textBox1
            textBox1.Location = new System.Drawing.Point(1069, 155);
            textBox1.Name = "textBox1";
            textBox1.Size = new System.Drawing.Size(67, 23);
            textBox1.TabIndex = 0;
            textBox1.Visible = false;
            textBox1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;

            //richTextBox1
            richTextBox1.Dock = System.Windows.Forms.DockStyle.None;
            richTextBox1.Visible = false;
            richTextBox1.Location = new System.Drawing.Point(3, 3);
            richTextBox1.Name = "richTextBox1";
            richTextBox1.Size = new System.Drawing.Size(578, 415);
            richTextBox1.TabIndex = 1;
            richTextBox1.Text = "";

            //comboBox1
            comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            comboBox1.FormattingEnabled = true;
            comboBox1.Items.AddRange(new object[] { "1", "2", "3", "4" });
            comboBox1.Location = new System.Drawing.Point(285, 16);
            comboBox1.Name = "comboBox1";
            comboBox1.Visible = false;
            comboBox1.Size = new System.Drawing.Size(323, 21);
            comboBox1.TabIndex = 2;

            //comboBox2
            comboBox2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            comboBox2.FormattingEnabled = true;
            comboBox2.Items.AddRange(new object[] {
        BrandModeOriginal,
        BrandModeCustom,
        BrandModeOther});

            //lblTedarikciListe
            lblTedarikciListe.AutoSize = true;
            lblTedarikciListe.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            lblTedarikciListe.Location = new System.Drawing.Point(13, 16);
            lblTedarikciListe.Name = "lblTedarikciListe";
            lblTedarikciListe.TabIndex = 91;
            lblTedarikciListe.Text = "Tedarikçiler (birden fazla seçilebilir)";

            //chkTedarikciler
            chkTedarikciler.CheckOnClick = true;
            chkTedarikciler.FormattingEnabled = true;
            chkTedarikciler.HorizontalScrollbar = true;
            chkTedarikciler.Location = new System.Drawing.Point(13, 38);
            chkTedarikciler.Name = "chkTedarikciler";
            chkTedarikciler.Size = new System.Drawing.Size(445, 94);
            chkTedarikciler.TabIndex = 92;

            //btnEslesenler
            btnEslesenler.Location = new System.Drawing.Point(466, 71);
            btnEslesenler.Name = "btnEslesenler";
            btnEslesenler.Size = new System.Drawing.Size(170, 27);
            btnEslesenler.TabIndex = 93;
            btnEslesenler.Text = "Eşleştirilenler Listesi";
            btnEslesenler.UseVisualStyleBackColor = true;
            btnEslesenler.Click += new System.EventHandler(this.btnEslesenler_Click);

            //btnFiltreAyarlari
            btnFiltreAyarlari.Location = new System.Drawing.Point(466, 104);
            btnFiltreAyarlari.Name = "btnFiltreAyarlari";
            btnFiltreAyarlari.Size = new System.Drawing.Size(170, 27);
            btnFiltreAyarlari.TabIndex = 96;
            btnFiltreAyarlari.Text = "Filtre Ayarları";
            btnFiltreAyarlari.UseVisualStyleBackColor = true;
            btnFiltreAyarlari.Click += new System.EventHandler(this.btnFiltreAyarlari_Click);

            //lblSayac
            lblSayac.AutoSize = true;
            lblSayac.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            lblSayac.ForeColor = System.Drawing.Color.SteelBlue;
            lblSayac.Location = new System.Drawing.Point(560, 158);
            lblSayac.Name = "lblSayac";
            lblSayac.Text = "";

            //btnMarkaAyarlari
            btnMarkaAyarlari.Location = new System.Drawing.Point(466, 38);
            btnMarkaAyarlari.Name = "btnMarkaAyarlari";
            btnMarkaAyarlari.Size = new System.Drawing.Size(170, 27);
            btnMarkaAyarlari.TabIndex = 90;
            btnMarkaAyarlari.Text = "Marka Ayarları";
            btnMarkaAyarlari.UseVisualStyleBackColor = true;
            btnMarkaAyarlari.Visible = false;
            btnMarkaAyarlari.Click += new System.EventHandler(this.btnMarkaAyarlari_Click);

            //comboBox2
            comboBox2.Location = new System.Drawing.Point(285, 43);
            comboBox2.Name = "comboBox2";
            comboBox2.Visible = false;
            comboBox2.Size = new System.Drawing.Size(323, 21);
            comboBox2.TabIndex = 3;

            //textBox2
            textBox2.Location = new System.Drawing.Point(285, 70);
            textBox2.Name = "textBox2";
            textBox2.Visible = false;
            textBox2.Size = new System.Drawing.Size(323, 23);
            textBox2.TabIndex = 4;

            //button1
            button1.Location = new System.Drawing.Point(480, 94);
            button1.Name = "button1";
            button1.Visible = false;
            button1.Size = new System.Drawing.Size(128, 23);
            button1.TabIndex = 5;
            button1.Text = "Kaydet";
            button1.UseVisualStyleBackColor = true;

            //label1
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(13, 19);
            label1.Name = "label1";
            label1.Visible = false;
            label1.Size = new System.Drawing.Size(145, 13);
            label1.TabIndex = 6;
            label1.Text = "Ürünün İlk Kaç Resmi Gitsin :";

            //label2
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(13, 47);
            label2.Name = "label2";
            label2.Visible = false;
            label2.Size = new System.Drawing.Size(145, 13);
            label2.TabIndex = 7;
            label2.Text = "Marka Belirleme Fonksiyonu :";

            //label3
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(13, 73);
            label3.Name = "label3";
            label3.Visible = false;
            label3.Size = new System.Drawing.Size(94, 13);
            label3.TabIndex = 8;
            label3.Text = "Markanızı Yazınız :";

            //comboBox3
            comboBox3.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            comboBox3.FormattingEnabled = true;
            comboBox3.Visible = false;
            comboBox3.Location = new System.Drawing.Point(159, 128);
            comboBox3.Name = "comboBox3";
            comboBox3.Size = new System.Drawing.Size(315, 21);
            comboBox3.TabIndex = 9;

            //label4
            label4.AutoSize = true;
            label4.Visible = false;
            label4.Location = new System.Drawing.Point(13, 131);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(79, 13);
            label4.TabIndex = 10;
            label4.Text = "Tedarikçi Seç :";


            //dataGridView1
            dataGridView1.Visible = false;
            dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
            dataGridView1.Location = new System.Drawing.Point(587, 3);
            dataGridView1.Name = "dataGridView1";
            dataGridView1.Size = new System.Drawing.Size(578, 415);
            dataGridView1.TabIndex = 11;
            // 
            // grdLog
            // 
            grdLog.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grdLog.Dock = System.Windows.Forms.DockStyle.Fill;
            grdLog.Location = new System.Drawing.Point(3, 3);
            grdLog.Name = "grdLog";
            grdLog.Size = new System.Drawing.Size(578, 415);
            grdLog.TabIndex = 12;
            // 
            // button2
            // 
            button2.Visible = false;
            button2.Location = new System.Drawing.Point(480, 126);
            button2.Name = "button2";
            button2.Size = new System.Drawing.Size(128, 23);
            button2.TabIndex = 12;
            button2.Text = "Listeyi Yenile";
            button2.UseVisualStyleBackColor = true;
            button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // button4
            // 
            button4.BackColor = System.Drawing.Color.DarkOrange;
            button4.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            button4.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            button4.ForeColor = System.Drawing.Color.White;
            button4.Location = new System.Drawing.Point(12, 150);
            button4.Name = "button4";
            button4.Size = new System.Drawing.Size(100, 30);
            button4.TabIndex = 14;
            button4.Text = "Başlat";
            button4.UseVisualStyleBackColor = false;
            // 
            // button5
            // 
            button5.BackColor = System.Drawing.Color.Firebrick;
            button5.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            button5.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            button5.ForeColor = System.Drawing.Color.White;
            button5.Location = new System.Drawing.Point(122, 150);
            button5.Name = "button5";
            button5.Size = new System.Drawing.Size(100, 30);
            button5.TabIndex = 15;
            button5.Text = "Durdur";
            button5.UseVisualStyleBackColor = false;
            // 
            // lblBakiye
            // 
            lblBakiye.AutoSize = true;
            lblBakiye.Location = new System.Drawing.Point(301, 160);
            lblBakiye.Name = "lblBakiye";
            lblBakiye.Size = new System.Drawing.Size(35, 13);
            lblBakiye.TabIndex = 16;
            lblBakiye.Text = "label5";
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold);
            label5.ForeColor = System.Drawing.Color.Chocolate;
            label5.Location = new System.Drawing.Point(238, 157);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(48, 16);
            label5.TabIndex = 17;
            label5.Text = "Bakiye: ...";
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new System.Drawing.Point(13, 96);
            label6.Name = "label6";
            label6.Visible = false;
            label6.Size = new System.Drawing.Size(28, 13);
            label6.TabIndex = 18;
            label6.Text = "Hız :";
            // 
            // comboBox4
            // 
            comboBox4.FormattingEnabled = true;
            comboBox4.Location = new System.Drawing.Point(285, 96);
            comboBox4.Name = "comboBox4";
            comboBox4.Visible = false;
            comboBox4.Size = new System.Drawing.Size(189, 21);
            comboBox4.TabIndex = 19;
            // 
            // checkedListBoxMagazalar
            // 
            checkedListBoxMagazalar.FormattingEnabled = true;
            checkedListBoxMagazalar.HorizontalScrollbar = true;
            checkedListBoxMagazalar.Location = new System.Drawing.Point(735, 38);
            checkedListBoxMagazalar.Name = "checkedListBoxMagazalar";
            checkedListBoxMagazalar.Size = new System.Drawing.Size(445, 94);
            checkedListBoxMagazalar.TabIndex = 20;
            // 
            // btnSeciliMagazalaraGonder
            // 
            btnSeciliMagazalaraGonder.BackColor = System.Drawing.Color.ForestGreen;
            btnSeciliMagazalaraGonder.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnSeciliMagazalaraGonder.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            btnSeciliMagazalaraGonder.ForeColor = System.Drawing.Color.White;
            btnSeciliMagazalaraGonder.Location = new System.Drawing.Point(735, 150);
            btnSeciliMagazalaraGonder.Name = "btnSeciliMagazalaraGonder";
            btnSeciliMagazalaraGonder.Size = new System.Drawing.Size(300, 30);
            btnSeciliMagazalaraGonder.TabIndex = 21;
            btnSeciliMagazalaraGonder.Text = "Seçili Mağazalara Gönder ve Tedavi Başlat";
            btnSeciliMagazalaraGonder.UseVisualStyleBackColor = false;
            btnSeciliMagazalaraGonder.Click += new System.EventHandler(this.btnSeciliMagazalaraGonder_Click);
            // 
            // btnSeciliUrunuGonder
            // 
            btnSeciliUrunuGonder.Location = new System.Drawing.Point(1021, 153);
            btnSeciliUrunuGonder.Name = "btnSeciliUrunuGonder";
            btnSeciliUrunuGonder.Size = new System.Drawing.Size(140, 23);
            btnSeciliUrunuGonder.TabIndex = 22;
            btnSeciliUrunuGonder.Text = "Seçili Ürünü Gönder";
            btnSeciliUrunuGonder.UseVisualStyleBackColor = true;
            btnSeciliUrunuGonder.Visible = false;
            btnSeciliUrunuGonder.Click += new System.EventHandler(this.btnSeciliUrunuGonder_Click);
            // 
            // button3
            // 
            button3.Location = new System.Drawing.Point(615, 19);
            button3.Name = "button3";
            button3.Size = new System.Drawing.Size(52, 23);
            button3.TabIndex = 23;
            button3.Text = "<-- ?";
            button3.Visible = false;
            button3.UseVisualStyleBackColor = true;
            button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // button6
            // 
            button6.Location = new System.Drawing.Point(615, 43);
            button6.Name = "button6";
            button6.Size = new System.Drawing.Size(52, 23);
            button6.TabIndex = 24;
            button6.Text = "<-- ?";
            button6.Visible = false;
            button6.UseVisualStyleBackColor = true;
            button6.Click += new System.EventHandler(this.button6_Click);
            // 
            // button7
            // 
            button7.Location = new System.Drawing.Point(615, 68);
            button7.Name = "button7";
            button7.Size = new System.Drawing.Size(52, 23);
            button7.TabIndex = 25;
            button7.Text = "<-- ?";
            button7.Visible = false;
            button7.UseVisualStyleBackColor = true;
            button7.Click += new System.EventHandler(this.button7_Click);
            // 
            // button8
            // 
            button8.Location = new System.Drawing.Point(615, 97);
            button8.Name = "button8";
            button8.Size = new System.Drawing.Size(52, 23);
            button8.TabIndex = 26;
            button8.Text = "<-- ?";
            button8.Visible = false;
            button8.UseVisualStyleBackColor = true;
            button8.Click += new System.EventHandler(this.button8_Click);
            // 
            // button9
            // 
            button9.Location = new System.Drawing.Point(614, 128);
            button9.Name = "button9";
            button9.Size = new System.Drawing.Size(52, 23);
            button9.TabIndex = 27;
            button9.Text = "<-- ?";
            button9.Visible = false;
            button9.UseVisualStyleBackColor = true;
            button9.Click += new System.EventHandler(this.button9_Click);
            // 
            // button10
            // 
            button10.Location = new System.Drawing.Point(614, 157);
            button10.Name = "button10";
            button10.Size = new System.Drawing.Size(52, 23);
            button10.TabIndex = 28;
            button10.Text = "<-- ?";
            button10.Visible = false;
            button10.UseVisualStyleBackColor = true;
            button10.Click += new System.EventHandler(this.button10_Click);
            // 
            // button11
            // 
            button11.Location = new System.Drawing.Point(952, 152);
            button11.Name = "button11";
            button11.Size = new System.Drawing.Size(52, 23);
            button11.TabIndex = 29;
            button11.Text = "? -->";
            button11.Visible = false;
            button11.UseVisualStyleBackColor = true;
            button11.Click += new System.EventHandler(this.button11_Click);
            // 
            // button12
            // 
            button12.Location = new System.Drawing.Point(952, 86);
            button12.Name = "button12";
            button12.Size = new System.Drawing.Size(52, 23);
            button12.TabIndex = 30;
            button12.Text = "? -->";
            button12.Visible = false;
            button12.UseVisualStyleBackColor = true;
            button12.Click += new System.EventHandler(this.button12_Click);
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            tableLayoutPanel1.ColumnCount = 2;
            tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 0F));
            tableLayoutPanel1.Controls.Add(dataGridView1, 1, 0);
            tableLayoutPanel1.Controls.Add(grdLog, 0, 0);
            tableLayoutPanel1.Location = new System.Drawing.Point(12, 186);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 1;
            tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            tableLayoutPanel1.Size = new System.Drawing.Size(1168, 421);
            tableLayoutPanel1.TabIndex = 31;
            // 
            // Urun_bazli_kategori_eslestirme
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1192, 607);
            Controls.Add(tableLayoutPanel1);
            Controls.Add(richTextBox1);
            Controls.Add(button12);
            Controls.Add(button11);
            Controls.Add(button10);
            Controls.Add(button9);
            Controls.Add(button8);
            Controls.Add(button7);
            Controls.Add(button6);
            Controls.Add(button3);
            Controls.Add(btnSeciliMagazalaraGonder);
            Controls.Add(checkedListBoxMagazalar);
            Controls.Add(comboBox4);
            Controls.Add(label6);
            Controls.Add(label5);
            Controls.Add(lblBakiye);
            Controls.Add(button5);
            Controls.Add(button4);
            Controls.Add(button2);
            Controls.Add(label4);
            Controls.Add(comboBox3);
            Controls.Add(label3);
            Controls.Add(label2);
            Controls.Add(label1);
            Controls.Add(button1);
            Controls.Add(textBox2);
            Controls.Add(comboBox2);
            Controls.Add(btnMarkaAyarlari);
            Controls.Add(lblTedarikciListe);
            Controls.Add(chkTedarikciler);
            Controls.Add(btnEslesenler);
            Controls.Add(btnFiltreAyarlari);
            Controls.Add(lblSayac);
            Controls.Add(comboBox1);
            Controls.Add(textBox1);
            Controls.Add(btnSeciliUrunuGonder);
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            Name = "Urun_bazli_kategori_eslestirme";
            Text = "N11 Yapay Zeka İle Ürün Bazlı Varyant, Kategori ve Özellik Eşleştirme";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            AutoScroll = true;
            Load += new System.EventHandler(Urun_bazli_kategori_eslestirme_Load);

            ((System.ComponentModel.ISupportInitialize)(dataGridView1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(grdLog)).EndInit();
            tableLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

    }
}
