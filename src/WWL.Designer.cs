namespace WWL3
{
    partial class WWL
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором форм Windows Forms

        private void InitializeComponent()
        {
            this.tabs = new System.Windows.Forms.TabControl();
            this.tabOnline = new System.Windows.Forms.TabPage();
            this.tabAlli = new System.Windows.Forms.TabPage();
            this.tabHorde = new System.Windows.Forms.TabPage();
            this.gridOnline = new System.Windows.Forms.DataGridView();
            this.gridAlli = new System.Windows.Forms.DataGridView();
            this.gridHorde = new System.Windows.Forms.DataGridView();
            this.status = new System.Windows.Forms.StatusStrip();
            this.statusUpTime = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusWin = new System.Windows.Forms.ToolStripStatusLabel();
            this.SuspendLayout();
            // 
            // tabs
            // 
            this.tabs.Controls.Add(this.tabOnline);
            this.tabs.Controls.Add(this.tabAlli);
            this.tabs.Controls.Add(this.tabHorde);
            this.tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabOnline.Text = "Онлайн";
            this.tabOnline.Controls.Add(this.gridOnline);
            this.tabAlli.Text = "Честь: Альянс";
            this.tabAlli.Controls.Add(this.gridAlli);
            this.tabHorde.Text = "Честь: Орда";
            this.tabHorde.Controls.Add(this.gridHorde);
            // 
            // gridOnline, gridAlli, gridHorde
            // 
            foreach (System.Windows.Forms.DataGridView grid in new[] { this.gridOnline, this.gridAlli, this.gridHorde })
            {
                grid.AllowUserToAddRows = false;
                grid.AllowUserToDeleteRows = false;
                grid.Dock = System.Windows.Forms.DockStyle.Fill;
                grid.ReadOnly = true;
            }
            this.gridOnline.Name = "gridOnline";
            this.gridAlli.Name = "gridAlli";
            this.gridHorde.Name = "gridHorde";
            // 
            // status
            // 
            this.status.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.statusUpTime, this.statusWin });
            this.statusUpTime.Name = "statusUpTime";
            this.statusWin.Name = "statusWin";
            // 
            // WWL
            // 
            this.ClientSize = new System.Drawing.Size(640, 420);
            this.Controls.Add(this.tabs);
            this.Controls.Add(this.status);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "WWL";
            this.Load += new System.EventHandler(this.WWL_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TabControl tabs;
        private System.Windows.Forms.TabPage tabOnline;
        private System.Windows.Forms.TabPage tabAlli;
        private System.Windows.Forms.TabPage tabHorde;
        private System.Windows.Forms.DataGridView gridOnline;
        private System.Windows.Forms.DataGridView gridAlli;
        private System.Windows.Forms.DataGridView gridHorde;
        private System.Windows.Forms.StatusStrip status;
        private System.Windows.Forms.ToolStripStatusLabel statusUpTime;
        private System.Windows.Forms.ToolStripStatusLabel statusWin;
    }
}
