using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Marka_eslestirme
    {
        // The controls are declared in Marka_eslestirme.cs.
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.label1 = new Label(); this.label2 = new Label(); this.label3 = new Label(); this.label4 = new Label();
            this.label5 = new Label(); this.label6 = new Label(); this.label7 = new Label(); this.label8 = new Label();
            this.label9 = new Label(); this.label10 = new Label(); this.label11 = new Label(); this.label12 = new Label();
            this.label13 = new Label(); this.label14 = new Label();
            this.comboBox1 = new ComboBox(); this.comboBox2 = new ComboBox(); this.comboBox3 = new ComboBox();
            this.comboBox4 = new ComboBox(); this.comboBox5 = new ComboBox(); this.comboBox6 = new ComboBox();
            this.listBox1 = new ListBox(); this.listBox2 = new ListBox();
            this.textBox1 = new TextBox(); this.textBox2 = new TextBox(); this.textBox4 = new TextBox();
            this.button1 = new Button(); this.button2 = new Button();
            this.richTextBox1 = new RichTextBox();
            this.dataGridView1 = new DataGridView();
            this.platform = new DataGridViewTextBoxColumn(); this.magaza = new DataGridViewTextBoxColumn();
            this.tedarikci = new DataGridViewTextBoxColumn(); this.sizin_markaniz = new DataGridViewTextBoxColumn();
            this.eslestirilen_marka = new DataGridViewTextBoxColumn(); this.pazaryeri_marka_id = new DataGridViewTextBoxColumn();
            this.eslestirmeyi_sil = new DataGridViewButtonColumn();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // Sol: platform, mağaza, tedarikçi ve tedarikçinin markaları
            this.label1.AutoSize = true; this.label1.Location = new System.Drawing.Point(12, 12); this.label1.Name = "label1"; this.label1.Text = "Platform";
            this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList; this.comboBox1.Location = new System.Drawing.Point(12, 30); this.comboBox1.Name = "comboBox1"; this.comboBox1.Size = new System.Drawing.Size(150, 21);
            this.comboBox1.Items.AddRange(new object[] { "Trendyol", "Hepsiburada", "Ptt Avm", "Pazarama", "N11", "İdefix", "Trendruum", "ÇiçekSepeti", "Amazon" });
            this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            this.label2.AutoSize = true; this.label2.Location = new System.Drawing.Point(175, 12); this.label2.Name = "label2"; this.label2.Text = "Mağaza";
            this.comboBox2.DropDownStyle = ComboBoxStyle.DropDownList; this.comboBox2.Location = new System.Drawing.Point(175, 30); this.comboBox2.Name = "comboBox2"; this.comboBox2.Size = new System.Drawing.Size(180, 21);
            this.comboBox2.SelectedIndexChanged += new System.EventHandler(this.comboBox2_SelectedIndexChanged);
            this.label3.AutoSize = true; this.label3.Location = new System.Drawing.Point(368, 12); this.label3.Name = "label3"; this.label3.Text = "Tedarikçi";
            this.comboBox3.DropDownStyle = ComboBoxStyle.DropDownList; this.comboBox3.Location = new System.Drawing.Point(368, 30); this.comboBox3.Name = "comboBox3"; this.comboBox3.Size = new System.Drawing.Size(180, 21);
            this.comboBox3.SelectedIndexChanged += new System.EventHandler(this.comboBox3_SelectedIndexChanged);
            this.label4.AutoSize = true; this.label4.Location = new System.Drawing.Point(12, 62); this.label4.Name = "label4"; this.label4.Text = "Sizin Markalarınız";
            this.listBox1.Location = new System.Drawing.Point(12, 80); this.listBox1.Name = "listBox1"; this.listBox1.Size = new System.Drawing.Size(260, 420);
            this.listBox1.SelectionMode = SelectionMode.MultiExtended;
            this.listBox1.DoubleClick += new System.EventHandler(this.listBox1_DoubleClick);
            // Orta: pazaryeri marka araması (Trendyol: textBox1; Pazarama, İdefix, Trendruum: textBox4) ya da elle marka (textBox2)
            this.label5.AutoSize = true; this.label5.Location = new System.Drawing.Point(285, 62); this.label5.Name = "label5"; this.label5.Text = "Trendyol Marka Ara";
            this.textBox1.Location = new System.Drawing.Point(285, 80); this.textBox1.Name = "textBox1"; this.textBox1.Size = new System.Drawing.Size(260, 20);
            this.textBox1.TextChanged += new System.EventHandler(this.textBox1_TextChanged);
            this.label14.AutoSize = true; this.label14.Location = new System.Drawing.Point(285, 62); this.label14.Name = "label14"; this.label14.Text = "Marka Ara";
            this.textBox4.Location = new System.Drawing.Point(285, 80); this.textBox4.Name = "textBox4"; this.textBox4.Size = new System.Drawing.Size(260, 20);
            this.textBox4.TextChanged += new System.EventHandler(this.textBox4_TextChanged);
            this.listBox2.Location = new System.Drawing.Point(285, 106); this.listBox2.Name = "listBox2"; this.listBox2.Size = new System.Drawing.Size(260, 394);
            this.listBox2.DoubleClick += new System.EventHandler(this.listBox2_DoubleClick);
            this.label13.AutoSize = true; this.label13.Location = new System.Drawing.Point(285, 505); this.label13.Name = "label13"; this.label13.Text = "Seçili markalarınızı eşleştirmek için pazaryeri markasına çift tıklayın.";
            this.label6.AutoSize = true; this.label6.Location = new System.Drawing.Point(285, 62); this.label6.Name = "label6"; this.label6.Text = "Pazaryeri Markası";
            this.textBox2.Location = new System.Drawing.Point(285, 80); this.textBox2.Name = "textBox2"; this.textBox2.Size = new System.Drawing.Size(260, 20);
            this.button1.Location = new System.Drawing.Point(285, 106); this.button1.Name = "button1"; this.button1.Size = new System.Drawing.Size(120, 25); this.button1.Text = "Kaydet";
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // Sağ: kayıtlı eşleştirmeler
            this.label7.AutoSize = true; this.label7.Location = new System.Drawing.Point(560, 62); this.label7.Name = "label7"; this.label7.Text = "Eşleştirilen Markalar";
            this.platform.HeaderText = "Platform"; this.platform.Name = "platform";
            this.magaza.HeaderText = "Mağaza"; this.magaza.Name = "magaza";
            this.tedarikci.HeaderText = "Tedarikçi"; this.tedarikci.Name = "tedarikci";
            this.sizin_markaniz.HeaderText = "Sizin Markanız"; this.sizin_markaniz.Name = "sizin_markaniz";
            this.eslestirilen_marka.HeaderText = "Eşleştirilen Marka"; this.eslestirilen_marka.Name = "eslestirilen_marka";
            this.pazaryeri_marka_id.HeaderText = "Marka ID"; this.pazaryeri_marka_id.Name = "pazaryeri_marka_id";
            this.eslestirmeyi_sil.HeaderText = "Sil"; this.eslestirmeyi_sil.Name = "eslestirmeyi_sil"; this.eslestirmeyi_sil.Text = "Sil"; this.eslestirmeyi_sil.UseColumnTextForButtonValue = true;
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.Columns.AddRange(new DataGridViewColumn[] { this.platform, this.magaza, this.tedarikci, this.sizin_markaniz, this.eslestirilen_marka, this.pazaryeri_marka_id, this.eslestirmeyi_sil });
            this.dataGridView1.Location = new System.Drawing.Point(560, 80); this.dataGridView1.Name = "dataGridView1"; this.dataGridView1.ReadOnly = true; this.dataGridView1.Size = new System.Drawing.Size(720, 420);
            this.dataGridView1.CellContentClick += new DataGridViewCellEventHandler(this.dataGridView1_CellContentClick);
            // Alt: bir mağazanın eşleştirmelerini aynı platform ve tedarikçideki başka mağazaya kopyalama
            this.label8.AutoSize = true; this.label8.Location = new System.Drawing.Point(12, 540); this.label8.Name = "label8"; this.label8.Text = "Eşleştirmeleri Kopyala (yukarıda seçili mağazadan)";
            this.label9.AutoSize = true; this.label9.Location = new System.Drawing.Point(12, 562); this.label9.Name = "label9"; this.label9.Text = "Platform";
            this.comboBox6.DropDownStyle = ComboBoxStyle.DropDownList; this.comboBox6.Location = new System.Drawing.Point(12, 580); this.comboBox6.Name = "comboBox6"; this.comboBox6.Size = new System.Drawing.Size(150, 21);
            this.comboBox6.Items.AddRange(new object[] { "Trendyol", "Hepsiburada", "Ptt Avm", "Pazarama", "İdefix", "Trendruum" });
            this.comboBox6.SelectedIndexChanged += new System.EventHandler(this.comboBox6_SelectedIndexChanged);
            this.label10.AutoSize = true; this.label10.Location = new System.Drawing.Point(175, 562); this.label10.Name = "label10"; this.label10.Text = "Hedef Mağaza";
            this.comboBox5.DropDownStyle = ComboBoxStyle.DropDownList; this.comboBox5.Location = new System.Drawing.Point(175, 580); this.comboBox5.Name = "comboBox5"; this.comboBox5.Size = new System.Drawing.Size(180, 21);
            this.comboBox5.SelectedIndexChanged += new System.EventHandler(this.comboBox5_SelectedIndexChanged);
            this.label11.AutoSize = true; this.label11.Location = new System.Drawing.Point(368, 562); this.label11.Name = "label11"; this.label11.Text = "Tedarikçi";
            this.comboBox4.DropDownStyle = ComboBoxStyle.DropDownList; this.comboBox4.Location = new System.Drawing.Point(368, 580); this.comboBox4.Name = "comboBox4"; this.comboBox4.Size = new System.Drawing.Size(180, 21);
            this.button2.Location = new System.Drawing.Point(561, 578); this.button2.Name = "button2"; this.button2.Size = new System.Drawing.Size(120, 25); this.button2.Text = "Kopyala";
            this.button2.Click += new System.EventHandler(this.button2_Click);
            this.label12.AutoSize = true; this.label12.Location = new System.Drawing.Point(12, 612); this.label12.Name = "label12"; this.label12.Text = "İşlem Kaydı";
            this.richTextBox1.Location = new System.Drawing.Point(12, 630); this.richTextBox1.Name = "richTextBox1"; this.richTextBox1.ReadOnly = true; this.richTextBox1.Size = new System.Drawing.Size(1268, 120);
            // Marka_eslestirme
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1295, 765);
            this.Controls.AddRange(new Control[] { this.label1, this.comboBox1, this.label2, this.comboBox2, this.label3, this.comboBox3, this.label4, this.listBox1,
                this.label5, this.textBox1, this.label14, this.textBox4, this.listBox2, this.label13, this.label6, this.textBox2, this.button1, this.label7, this.dataGridView1,
                this.label8, this.label9, this.comboBox6, this.label10, this.comboBox5, this.label11, this.comboBox4, this.button2, this.label12, this.richTextBox1 });
            this.Name = "Marka_eslestirme";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Marka Eşleştirme";
            this.Load += new System.EventHandler(this.Marka_eslestirme_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
