namespace Opencart_Pazaryeri_Entegrasyonu
{
    partial class Log_kayitlari
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem kargoFişiKayıtlarıToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem siparişDurumuKayıtlarıToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem girişKayıtlarıToolStripMenuItem;
        private System.Windows.Forms.DataGridView dataGridView1;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Log_kayitlari));
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.kargoFişiKayıtlarıToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.siparişDurumuKayıtlarıToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.girişKayıtlarıToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.menuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.kargoFişiKayıtlarıToolStripMenuItem,
            this.siparişDurumuKayıtlarıToolStripMenuItem,
            this.girişKayıtlarıToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(1000, 24);
            this.menuStrip1.TabIndex = 1;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // kargoFişiKayıtlarıToolStripMenuItem
            // 
            this.kargoFişiKayıtlarıToolStripMenuItem.Name = "kargoFişiKayıtlarıToolStripMenuItem";
            this.kargoFişiKayıtlarıToolStripMenuItem.Size = new System.Drawing.Size(115, 20);
            this.kargoFişiKayıtlarıToolStripMenuItem.Text = "Kargo Fişi Kayıtları";
            this.kargoFişiKayıtlarıToolStripMenuItem.Click += new System.EventHandler(this.kargoFişiKayıtlarıToolStripMenuItem_Click);
            // 
            // siparişDurumuKayıtlarıToolStripMenuItem
            // 
            this.siparişDurumuKayıtlarıToolStripMenuItem.Name = "siparişDurumuKayıtlarıToolStripMenuItem";
            this.siparişDurumuKayıtlarıToolStripMenuItem.Size = new System.Drawing.Size(145, 20);
            this.siparişDurumuKayıtlarıToolStripMenuItem.Text = "Sipariş Durumu Kayıtları";
            this.siparişDurumuKayıtlarıToolStripMenuItem.Click += new System.EventHandler(this.SiparişDurumuKayıtlarıToolStripMenuItem_Click);
            // 
            // girişKayıtlarıToolStripMenuItem
            // 
            this.girişKayıtlarıToolStripMenuItem.Name = "girişKayıtlarıToolStripMenuItem";
            this.girişKayıtlarıToolStripMenuItem.Size = new System.Drawing.Size(87, 20);
            this.girişKayıtlarıToolStripMenuItem.Text = "Giriş Kayıtları";
            this.girişKayıtlarıToolStripMenuItem.Click += new System.EventHandler(this.GirişKayıtlarıToolStripMenuItem_Click);
            // 
            // dataGridView1
            // 
            this.dataGridView1.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridView1.BackgroundColor = System.Drawing.SystemColors.Control;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView1.Location = new System.Drawing.Point(0, 24);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.Size = new System.Drawing.Size(1000, 538);
            this.dataGridView1.TabIndex = 0;
            // 
            // Log_kayitlari
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1000, 562);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "Log_kayitlari";
            this.Text = "Log_kayitlari";
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
