namespace Opencart_Pazaryeri_Entegrasyonu
{
    partial class Eslestirilenler_listesi
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.FlowLayoutPanel pnlUst;
        private System.Windows.Forms.Label lblPlatform;
        private System.Windows.Forms.ComboBox cmbPlatform;
        private System.Windows.Forms.Label lblTedarikci;
        private System.Windows.Forms.ComboBox cmbTedarikci;
        private System.Windows.Forms.Button btnCek;
        private System.Windows.Forms.Label lblDurum;
        private System.Windows.Forms.DataGridView grd;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.pnlUst = new System.Windows.Forms.FlowLayoutPanel();
            this.lblPlatform = new System.Windows.Forms.Label();
            this.cmbPlatform = new System.Windows.Forms.ComboBox();
            this.lblTedarikci = new System.Windows.Forms.Label();
            this.cmbTedarikci = new System.Windows.Forms.ComboBox();
            this.btnCek = new System.Windows.Forms.Button();
            this.lblDurum = new System.Windows.Forms.Label();
            this.grd = new System.Windows.Forms.DataGridView();
            this.pnlUst.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grd)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlUst
            // 
            this.pnlUst.AutoSize = true;
            this.pnlUst.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.pnlUst.Controls.Add(this.lblPlatform);
            this.pnlUst.Controls.Add(this.cmbPlatform);
            this.pnlUst.Controls.Add(this.lblTedarikci);
            this.pnlUst.Controls.Add(this.cmbTedarikci);
            this.pnlUst.Controls.Add(this.btnCek);
            this.pnlUst.Controls.Add(this.lblDurum);
            this.pnlUst.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlUst.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.pnlUst.Name = "pnlUst";
            this.pnlUst.Padding = new System.Windows.Forms.Padding(8, 6, 8, 4);
            this.pnlUst.WrapContents = true;
            // 
            // lblPlatform
            // 
            this.lblPlatform.AutoSize = true;
            this.lblPlatform.Margin = new System.Windows.Forms.Padding(0, 9, 4, 3);
            this.lblPlatform.Name = "lblPlatform";
            this.lblPlatform.Text = "Platform:";
            // 
            // cmbPlatform
            // 
            this.cmbPlatform.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPlatform.Margin = new System.Windows.Forms.Padding(0, 6, 14, 3);
            this.cmbPlatform.Name = "cmbPlatform";
            this.cmbPlatform.Size = new System.Drawing.Size(130, 21);
            this.cmbPlatform.TabIndex = 0;
            this.cmbPlatform.SelectedIndexChanged += new System.EventHandler(this.cmbPlatform_SelectedIndexChanged);
            // 
            // lblTedarikci
            // 
            this.lblTedarikci.AutoSize = true;
            this.lblTedarikci.Margin = new System.Windows.Forms.Padding(0, 9, 4, 3);
            this.lblTedarikci.Name = "lblTedarikci";
            this.lblTedarikci.Text = "Tedarikçi:";
            // 
            // cmbTedarikci
            // 
            this.cmbTedarikci.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTedarikci.Margin = new System.Windows.Forms.Padding(0, 6, 10, 3);
            this.cmbTedarikci.Name = "cmbTedarikci";
            this.cmbTedarikci.Size = new System.Drawing.Size(300, 21);
            this.cmbTedarikci.TabIndex = 1;
            // 
            // btnCek
            // 
            this.btnCek.AutoSize = true;
            this.btnCek.BackColor = System.Drawing.Color.DarkOrange;
            this.btnCek.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCek.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.btnCek.ForeColor = System.Drawing.Color.White;
            this.btnCek.Margin = new System.Windows.Forms.Padding(0, 4, 10, 3);
            this.btnCek.MinimumSize = new System.Drawing.Size(90, 27);
            this.btnCek.Name = "btnCek";
            this.btnCek.TabIndex = 2;
            this.btnCek.Text = "Çek";
            this.btnCek.UseVisualStyleBackColor = false;
            this.btnCek.Click += new System.EventHandler(this.btnCek_Click);
            // 
            // lblDurum
            // 
            this.lblDurum.AutoSize = true;
            this.lblDurum.Margin = new System.Windows.Forms.Padding(0, 9, 0, 3);
            this.lblDurum.Name = "lblDurum";
            this.lblDurum.Text = "";
            // 
            // grd
            // 
            this.grd.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grd.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grd.Name = "grd";
            this.grd.TabIndex = 3;
            // 
            // Eslestirilenler_listesi
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1184, 616);
            this.Controls.Add(this.grd);
            this.Controls.Add(this.pnlUst);
            this.Name = "Eslestirilenler_listesi";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Eşleştirilenler Listesi (Trendyol / N11)";
            this.Load += new System.EventHandler(this.Eslestirilenler_listesi_Load);
            this.pnlUst.ResumeLayout(false);
            this.pnlUst.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grd)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
