namespace Opencart_Pazaryeri_Entegrasyonu
{
    partial class Trendyol_urun_bazli_eslestirmecs
    {
        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.ComboBox comboBox3;
        private System.Windows.Forms.CheckedListBox chkTedarikciler;
        private System.Windows.Forms.Label lblSayac;
        private System.Windows.Forms.Label lblBakiye;
        private System.Windows.Forms.CheckedListBox checkedListBoxMagazalar;
        private System.Windows.Forms.Button btnEslesenler;
        private System.Windows.Forms.Button btnFiltreAyarlari;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Button button6;
        private System.Windows.Forms.Button button7;
        private System.Windows.Forms.Button button8;
        private System.Windows.Forms.Button button9;
        private System.Windows.Forms.Button button10;
        private System.Windows.Forms.Button button11;
        private System.Windows.Forms.Button button12;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;

        private void InitializeComponent()
        {
            textBox1 = new System.Windows.Forms.TextBox();
            richTextBox1 = new System.Windows.Forms.RichTextBox();
            comboBox1 = new System.Windows.Forms.ComboBox();
            comboBox2 = new System.Windows.Forms.ComboBox();
            textBox2 = new System.Windows.Forms.TextBox();
            button1 = new System.Windows.Forms.Button();
            label1 = new System.Windows.Forms.Label();
            comboBox3 = new System.Windows.Forms.ComboBox();
            dataGridView1 = new System.Windows.Forms.DataGridView();
            grdLog = new System.Windows.Forms.DataGridView();
            chkTedarikciler = new System.Windows.Forms.CheckedListBox();
            btnEslesenler = new System.Windows.Forms.Button();
            btnFiltreAyarlari = new System.Windows.Forms.Button();
            lblSayac = new System.Windows.Forms.Label();
            button2 = new System.Windows.Forms.Button();
            button4 = new System.Windows.Forms.Button();
            button5 = new System.Windows.Forms.Button();
            lblBakiye = new System.Windows.Forms.Label();
            label6 = new System.Windows.Forms.Label();
            comboBox4 = new System.Windows.Forms.ComboBox();
            checkedListBoxMagazalar = new System.Windows.Forms.CheckedListBox();
            btnSeciliMagazalaraGonder = new System.Windows.Forms.Button();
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
            // 
            // textBox1
            // 
            textBox1.Location = new System.Drawing.Point(1069, 155);
            textBox1.Name = "textBox1";
            textBox1.Size = new System.Drawing.Size(67, 20);
            textBox1.Visible = false;
            // 
            // richTextBox1
            // 
            richTextBox1.Location = new System.Drawing.Point(3, 3);
            richTextBox1.Name = "richTextBox1";
            richTextBox1.Size = new System.Drawing.Size(578, 415);
            richTextBox1.Visible = false;
            // 
            // comboBox1
            // 
            comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            comboBox1.Items.AddRange(new object[] { "1", "2", "3", "4" });
            comboBox1.Location = new System.Drawing.Point(285, 16);
            comboBox1.Name = "comboBox1";
            comboBox1.Size = new System.Drawing.Size(323, 21);
            comboBox1.Visible = false;
            // 
            // comboBox2
            // 
            comboBox2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            comboBox2.Location = new System.Drawing.Point(285, 43);
            comboBox2.Name = "comboBox2";
            comboBox2.Size = new System.Drawing.Size(323, 21);
            comboBox2.Visible = false;
            comboBox2.SelectedIndexChanged += new System.EventHandler(comboBox2_SelectedIndexChanged);
            // 
            // textBox2
            // 
            textBox2.Location = new System.Drawing.Point(285, 70);
            textBox2.Name = "textBox2";
            textBox2.Size = new System.Drawing.Size(323, 20);
            textBox2.Visible = false;
            // 
            // button1
            // 
            button1.Location = new System.Drawing.Point(480, 94);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(128, 23);
            button1.Text = "Kaydet";
            button1.Visible = false;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(13, 19);
            label1.Name = "label1";
            label1.Text = "Yapay Zekaya Gönderilecek Resim Sayısı :";
            label1.Visible = false;
            // 
            // comboBox3
            // 
            comboBox3.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            comboBox3.Location = new System.Drawing.Point(159, 128);
            comboBox3.Name = "comboBox3";
            comboBox3.Size = new System.Drawing.Size(315, 21);
            comboBox3.Visible = false;
            // 
            // chkTedarikciler
            // 
            chkTedarikciler.CheckOnClick = true;
            chkTedarikciler.HorizontalScrollbar = true;
            chkTedarikciler.Location = new System.Drawing.Point(13, 16);
            chkTedarikciler.Name = "chkTedarikciler";
            chkTedarikciler.Size = new System.Drawing.Size(445, 124);
            // 
            // btnEslesenler
            // 
            btnEslesenler.Location = new System.Drawing.Point(466, 16);
            btnEslesenler.Name = "btnEslesenler";
            btnEslesenler.Size = new System.Drawing.Size(170, 27);
            btnEslesenler.Text = "Eşleştirme Merkezi";
            btnEslesenler.Click += new System.EventHandler(btnEslesenler_Click);
            // 
            // btnFiltreAyarlari
            // 
            btnFiltreAyarlari.Location = new System.Drawing.Point(466, 49);
            btnFiltreAyarlari.Name = "btnFiltreAyarlari";
            btnFiltreAyarlari.Size = new System.Drawing.Size(170, 27);
            btnFiltreAyarlari.Text = "Filtre Ayarları";
            btnFiltreAyarlari.Click += new System.EventHandler(btnFiltreAyarlari_Click);
            // 
            // button2
            // 
            button2.Location = new System.Drawing.Point(466, 82);
            button2.Name = "button2";
            button2.Size = new System.Drawing.Size(170, 27);
            button2.Text = "Listeyi Yenile";
            button2.Click += new System.EventHandler(button2_Click);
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
            button5.Text = "Durdur";
            button5.UseVisualStyleBackColor = false;
            // 
            // lblBakiye
            // 
            lblBakiye.AutoSize = true;
            lblBakiye.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold);
            lblBakiye.ForeColor = System.Drawing.Color.Chocolate;
            lblBakiye.Location = new System.Drawing.Point(238, 157);
            lblBakiye.Name = "lblBakiye";
            lblBakiye.Text = "Bakiye: ...";
            // 
            // lblSayac
            // 
            lblSayac.AutoSize = true;
            lblSayac.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            lblSayac.ForeColor = System.Drawing.Color.SteelBlue;
            lblSayac.Location = new System.Drawing.Point(560, 158);
            lblSayac.Name = "lblSayac";
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new System.Drawing.Point(13, 96);
            label6.Name = "label6";
            label6.Text = "Hız :";
            label6.Visible = false;
            // 
            // comboBox4
            // 
            comboBox4.Location = new System.Drawing.Point(285, 96);
            comboBox4.Name = "comboBox4";
            comboBox4.Size = new System.Drawing.Size(189, 21);
            comboBox4.Visible = false;
            // 
            // checkedListBoxMagazalar
            // 
            checkedListBoxMagazalar.CheckOnClick = true;
            checkedListBoxMagazalar.HorizontalScrollbar = true;
            checkedListBoxMagazalar.Location = new System.Drawing.Point(735, 16);
            checkedListBoxMagazalar.Name = "checkedListBoxMagazalar";
            checkedListBoxMagazalar.Size = new System.Drawing.Size(445, 124);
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
            btnSeciliMagazalaraGonder.Text = "Seçili Mağazalara Gönder ve Tedavi Başlat";
            btnSeciliMagazalaraGonder.UseVisualStyleBackColor = false;
            // 
            // button3, button6 - button12 (yardım düğmeleri)
            // 
            button3.Location = new System.Drawing.Point(615, 19);
            button3.Name = "button3";
            button3.Size = new System.Drawing.Size(52, 23);
            button3.Text = "<-- ?";
            button3.Visible = false;
            button3.Click += new System.EventHandler(button3_Click);
            button6.Location = new System.Drawing.Point(615, 43);
            button6.Name = "button6";
            button6.Size = new System.Drawing.Size(52, 23);
            button6.Text = "<-- ?";
            button6.Visible = false;
            button6.Click += new System.EventHandler(button6_Click);
            button7.Location = new System.Drawing.Point(615, 68);
            button7.Name = "button7";
            button7.Size = new System.Drawing.Size(52, 23);
            button7.Text = "<-- ?";
            button7.Visible = false;
            button7.Click += new System.EventHandler(button7_Click);
            button8.Location = new System.Drawing.Point(615, 97);
            button8.Name = "button8";
            button8.Size = new System.Drawing.Size(52, 23);
            button8.Text = "<-- ?";
            button8.Visible = false;
            button8.Click += new System.EventHandler(button8_Click);
            button9.Location = new System.Drawing.Point(642, 113);
            button9.Name = "button9";
            button9.Size = new System.Drawing.Size(52, 23);
            button9.Text = "<-- ?";
            button9.Click += new System.EventHandler(button9_Click);
            button10.Location = new System.Drawing.Point(620, 154);
            button10.Name = "button10";
            button10.Size = new System.Drawing.Size(52, 23);
            button10.Text = "? -->";
            button10.Click += new System.EventHandler(button10_Click);
            button11.Location = new System.Drawing.Point(1041, 153);
            button11.Name = "button11";
            button11.Size = new System.Drawing.Size(52, 23);
            button11.Text = "<-- ?";
            button11.Click += new System.EventHandler(button11_Click);
            button12.Location = new System.Drawing.Point(677, 60);
            button12.Name = "button12";
            button12.Size = new System.Drawing.Size(52, 23);
            button12.Text = "? -->";
            button12.Click += new System.EventHandler(button12_Click);
            // 
            // dataGridView1
            // 
            dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
            dataGridView1.Name = "dataGridView1";
            // 
            // grdLog
            // 
            grdLog.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grdLog.Dock = System.Windows.Forms.DockStyle.Fill;
            grdLog.Name = "grdLog";
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            tableLayoutPanel1.ColumnCount = 2;
            tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 55F));
            tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 45F));
            tableLayoutPanel1.Controls.Add(grdLog, 0, 0);
            tableLayoutPanel1.Controls.Add(dataGridView1, 1, 0);
            tableLayoutPanel1.Location = new System.Drawing.Point(12, 186);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 1;
            tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanel1.Size = new System.Drawing.Size(1168, 390);
            // 
            // Trendyol_urun_bazli_eslestirmecs
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1192, 607);
            Controls.Add(tableLayoutPanel1);
            Controls.Add(richTextBox1);
            Controls.Add(textBox1);
            Controls.Add(comboBox1);
            Controls.Add(comboBox2);
            Controls.Add(textBox2);
            Controls.Add(button1);
            Controls.Add(label1);
            Controls.Add(comboBox3);
            Controls.Add(chkTedarikciler);
            Controls.Add(btnEslesenler);
            Controls.Add(btnFiltreAyarlari);
            Controls.Add(button2);
            Controls.Add(button4);
            Controls.Add(button5);
            Controls.Add(lblBakiye);
            Controls.Add(lblSayac);
            Controls.Add(label6);
            Controls.Add(comboBox4);
            Controls.Add(checkedListBoxMagazalar);
            Controls.Add(btnSeciliMagazalaraGonder);
            Controls.Add(button3);
            Controls.Add(button6);
            Controls.Add(button7);
            Controls.Add(button8);
            Controls.Add(button9);
            Controls.Add(button10);
            Controls.Add(button11);
            Controls.Add(button12);
            Name = "Trendyol_urun_bazli_eslestirmecs";
            Text = "Trendyol Yapay Zeka İle Ürün Bazlı Varyant, Kategori ve Özellik Eşleştirme";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            Load += new System.EventHandler(Trendyol_urun_bazli_eslestirmecs_Load);
            ((System.ComponentModel.ISupportInitialize)(dataGridView1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(grdLog)).EndInit();
            tableLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
