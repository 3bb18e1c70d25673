using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme
    {
        private System.ComponentModel.IContainer components = null;
        private Label label1, label2, label3, label4, label5, label6, label7, label8, label9, label10, label11;
        private ComboBox comboBox1, comboBox2, comboBox3, comboBox4, comboBox5, comboBox6, comboBox7, comboBox8, comboBoxFilter;
        private TextBox textBox1, textBox2, textBox3;
        private Button button1, button2, button3, button4, buttonEslestir, btnAkilliOneri;
        private DataGridView dataGridView1;

        private void InitializeComponent()
        {
            this.label1 = new Label(); this.label2 = new Label(); this.label3 = new Label(); this.label4 = new Label();
            this.label5 = new Label(); this.label6 = new Label(); this.label7 = new Label(); this.label8 = new Label();
            this.label9 = new Label(); this.label10 = new Label(); this.label11 = new Label();
            this.comboBox1 = new ComboBox(); this.comboBox2 = new ComboBox(); this.comboBox3 = new ComboBox();
            this.comboBox4 = new ComboBox(); this.comboBox5 = new ComboBox(); this.comboBox6 = new ComboBox();
            this.comboBox7 = new ComboBox(); this.comboBox8 = new ComboBox(); this.comboBoxFilter = new ComboBox();
            this.textBox1 = new TextBox(); this.textBox2 = new TextBox(); this.textBox3 = new TextBox();
            this.button1 = new Button(); this.button2 = new Button(); this.button3 = new Button(); this.button4 = new Button();
            this.buttonEslestir = new Button(); this.btnAkilliOneri = new Button();
            this.dataGridView1 = new DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // Üst satır: platform, mağaza, tedarikçi, kategori ve kaydet
            this.label1.AutoSize = true; this.label1.Location = new System.Drawing.Point(12, 12); this.label1.Name = "label1"; this.label1.Text = "Platform";
            this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList; this.comboBox1.Location = new System.Drawing.Point(12, 30); this.comboBox1.Name = "comboBox1"; this.comboBox1.Size = new System.Drawing.Size(150, 21);
            this.comboBox1.Items.AddRange(new object[] { "Trendyol", "Hepsiburada", "Pazarama", "N11", "İdefix", "ÇiçekSepeti", "Trendruum", "Amazon" });
            this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            this.label2.AutoSize = true; this.label2.Location = new System.Drawing.Point(175, 12); this.label2.Name = "label2"; this.label2.Text = "Mağaza";
            this.comboBox2.DropDownStyle = ComboBoxStyle.DropDownList; this.comboBox2.Location = new System.Drawing.Point(175, 30); this.comboBox2.Name = "comboBox2"; this.comboBox2.Size = new System.Drawing.Size(180, 21);
            this.comboBox2.SelectedIndexChanged += new System.EventHandler(this.comboBox2_SelectedIndexChanged);
            this.label3.AutoSize = true; this.label3.Location = new System.Drawing.Point(368, 12); this.label3.Name = "label3"; this.label3.Text = "Tedarikçi";
            this.comboBox3.DropDownStyle = ComboBoxStyle.DropDownList; this.comboBox3.Location = new System.Drawing.Point(368, 30); this.comboBox3.Name = "comboBox3"; this.comboBox3.Size = new System.Drawing.Size(180, 21);
            this.comboBox3.SelectedIndexChanged += new System.EventHandler(this.comboBox3_SelectedIndexChanged);
            this.label4.AutoSize = true; this.label4.Location = new System.Drawing.Point(561, 12); this.label4.Name = "label4"; this.label4.Text = "Kategori";
            this.comboBox4.DropDownStyle = ComboBoxStyle.DropDownList; this.comboBox4.Location = new System.Drawing.Point(561, 30); this.comboBox4.Name = "comboBox4"; this.comboBox4.Size = new System.Drawing.Size(300, 21);
            this.comboBox4.SelectedIndexChanged += new System.EventHandler(this.comboBox4_SelectedIndexChanged);
            this.button1.Location = new System.Drawing.Point(875, 28); this.button1.Name = "button1"; this.button1.Size = new System.Drawing.Size(120, 25); this.button1.Text = "Kaydet";
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // İkinci satır: pazaryeri varyant özellikleri, filtre, akıllı öneri ve silme
            this.label5.AutoSize = true; this.label5.Location = new System.Drawing.Point(12, 62); this.label5.Name = "label5"; this.label5.Text = "1. Varyant";
            this.comboBox5.DropDownStyle = ComboBoxStyle.DropDownList; this.comboBox5.Location = new System.Drawing.Point(12, 80); this.comboBox5.Name = "comboBox5"; this.comboBox5.Size = new System.Drawing.Size(200, 21);
            this.comboBox5.SelectedIndexChanged += new System.EventHandler(this.comboBox5_SelectedIndexChanged);
            this.comboBox5.TextChanged += new System.EventHandler(this.comboBox5_TextChanged);
            this.label6.AutoSize = true; this.label6.Location = new System.Drawing.Point(225, 62); this.label6.Name = "label6"; this.label6.Text = "2. Varyant";
            this.comboBox6.DropDownStyle = ComboBoxStyle.DropDownList; this.comboBox6.Location = new System.Drawing.Point(225, 80); this.comboBox6.Name = "comboBox6"; this.comboBox6.Size = new System.Drawing.Size(200, 21);
            this.comboBox6.SelectedIndexChanged += new System.EventHandler(this.comboBox6_SelectedIndexChanged);
            this.comboBox6.TextChanged += new System.EventHandler(this.comboBox6_TextChanged);
            this.label7.AutoSize = true; this.label7.Location = new System.Drawing.Point(438, 62); this.label7.Name = "label7"; this.label7.Text = "Filtre";
            this.comboBoxFilter.DropDownStyle = ComboBoxStyle.DropDownList; this.comboBoxFilter.Location = new System.Drawing.Point(438, 80); this.comboBoxFilter.Name = "comboBoxFilter"; this.comboBoxFilter.Size = new System.Drawing.Size(150, 21);
            this.comboBoxFilter.Items.AddRange(new object[] { "Hepsi", "Eşleştirilmiş", "Eşleştirilmemiş" });
            this.comboBoxFilter.SelectedIndexChanged += new System.EventHandler(this.comboBoxFilter_SelectedIndexChanged);
            this.btnAkilliOneri.Enabled = false; this.btnAkilliOneri.Location = new System.Drawing.Point(601, 78); this.btnAkilliOneri.Name = "btnAkilliOneri"; this.btnAkilliOneri.Size = new System.Drawing.Size(120, 25); this.btnAkilliOneri.Text = "Akıllı Öneri";
            this.btnAkilliOneri.Click += new System.EventHandler(this.btnAkilliOneri_Click);
            this.button3.Location = new System.Drawing.Point(734, 78); this.button3.Name = "button3"; this.button3.Size = new System.Drawing.Size(180, 25); this.button3.Text = "Tüm Eşleştirmeleri Sil";
            this.button3.Click += new System.EventHandler(this.button3_Click);
            this.button4.Location = new System.Drawing.Point(927, 78); this.button4.Name = "button4"; this.button4.Size = new System.Drawing.Size(200, 25); this.button4.Text = "Kategori Eşleştirmelerini Sil";
            this.button4.Click += new System.EventHandler(this.button4_Click);
            // Üçüncü satır: toplu eşleştirme ve (Trendyol) renk ekleme
            this.label8.AutoSize = true; this.label8.Location = new System.Drawing.Point(12, 112); this.label8.Name = "label8"; this.label8.Text = "Kaynak Sütun";
            this.comboBox7.DropDownStyle = ComboBoxStyle.DropDownList; this.comboBox7.Location = new System.Drawing.Point(12, 130); this.comboBox7.Name = "comboBox7"; this.comboBox7.Size = new System.Drawing.Size(170, 21);
            this.label9.AutoSize = true; this.label9.Location = new System.Drawing.Point(195, 112); this.label9.Name = "label9"; this.label9.Text = "Kaynak Değer";
            this.textBox1.Location = new System.Drawing.Point(195, 130); this.textBox1.Name = "textBox1"; this.textBox1.Size = new System.Drawing.Size(170, 20);
            this.label10.AutoSize = true; this.label10.Location = new System.Drawing.Point(378, 112); this.label10.Name = "label10"; this.label10.Text = "Hedef Sütun";
            this.comboBox8.DropDownStyle = ComboBoxStyle.DropDownList; this.comboBox8.Location = new System.Drawing.Point(378, 130); this.comboBox8.Name = "comboBox8"; this.comboBox8.Size = new System.Drawing.Size(200, 21);
            this.label11.AutoSize = true; this.label11.Location = new System.Drawing.Point(591, 112); this.label11.Name = "label11"; this.label11.Text = "Yazılacak Değer";
            this.textBox2.Location = new System.Drawing.Point(591, 130); this.textBox2.Name = "textBox2"; this.textBox2.Size = new System.Drawing.Size(170, 20);
            this.buttonEslestir.Location = new System.Drawing.Point(774, 128); this.buttonEslestir.Name = "buttonEslestir"; this.buttonEslestir.Size = new System.Drawing.Size(130, 25); this.buttonEslestir.Text = "Toplu Eşleştir";
            this.buttonEslestir.Click += new System.EventHandler(this.buttonEslestir_Click);
            this.textBox3.Location = new System.Drawing.Point(927, 130); this.textBox3.Name = "textBox3"; this.textBox3.Size = new System.Drawing.Size(150, 20); this.textBox3.Visible = false;
            this.button2.Location = new System.Drawing.Point(1087, 128); this.button2.Name = "button2"; this.button2.Size = new System.Drawing.Size(100, 25); this.button2.Text = "Renk Ekle"; this.button2.Visible = false;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // Izgara: ürün varyantları ve pazaryeri özellik sütunları
            this.dataGridView1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Location = new System.Drawing.Point(12, 165); this.dataGridView1.Name = "dataGridView1"; this.dataGridView1.Size = new System.Drawing.Size(1376, 620);
            this.dataGridView1.DataError += new DataGridViewDataErrorEventHandler(this.dataGridView1_DataError);
            this.dataGridView1.CellFormatting += new DataGridViewCellFormattingEventHandler(this.dataGridView1_CellFormatting);
            // Varyant_eslestirme
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1400, 800);
            this.Controls.AddRange(new Control[] { this.label1, this.comboBox1, this.label2, this.comboBox2, this.label3, this.comboBox3, this.label4, this.comboBox4, this.button1,
                this.label5, this.comboBox5, this.label6, this.comboBox6, this.label7, this.comboBoxFilter, this.btnAkilliOneri, this.button3, this.button4,
                this.label8, this.comboBox7, this.label9, this.textBox1, this.label10, this.comboBox8, this.label11, this.textBox2, this.buttonEslestir, this.textBox3, this.button2,
                this.dataGridView1 });
            this.Name = "Varyant_eslestirme";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Varyant Eşleştirme";
            this.Load += new System.EventHandler(this.Varyant_eslestirme_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
