namespace ApiCal_Upgrade_Utility
{
    partial class MainForm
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.searchButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.programButton = new System.Windows.Forms.Button();
            this.rebootButton = new System.Windows.Forms.Button();
            this.setTimeButton = new System.Windows.Forms.Button();
            this.deviceLabel = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.statusLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // searchButton
            // 
            this.searchButton.Location = new System.Drawing.Point(12, 12);
            this.searchButton.Name = "searchButton";
            this.searchButton.Size = new System.Drawing.Size(84, 27);
            this.searchButton.Text = "Search";
            this.searchButton.Click += new System.EventHandler(this.searchButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(102, 12);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(84, 27);
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // programButton
            // 
            this.programButton.Location = new System.Drawing.Point(192, 12);
            this.programButton.Name = "programButton";
            this.programButton.Size = new System.Drawing.Size(84, 27);
            this.programButton.Text = "Program";
            this.programButton.Click += new System.EventHandler(this.programButton_Click);
            // 
            // rebootButton
            // 
            this.rebootButton.Location = new System.Drawing.Point(282, 12);
            this.rebootButton.Name = "rebootButton";
            this.rebootButton.Size = new System.Drawing.Size(84, 27);
            this.rebootButton.Text = "Reboot";
            this.rebootButton.Click += new System.EventHandler(this.rebootButton_Click);
            // 
            // setTimeButton
            // 
            this.setTimeButton.Location = new System.Drawing.Point(372, 12);
            this.setTimeButton.Name = "setTimeButton";
            this.setTimeButton.Size = new System.Drawing.Size(84, 27);
            this.setTimeButton.Text = "Set Time";
            this.setTimeButton.Click += new System.EventHandler(this.setTimeButton_Click);
            // 
            // deviceLabel
            // 
            this.deviceLabel.Location = new System.Drawing.Point(12, 50);
            this.deviceLabel.Name = "deviceLabel";
            this.deviceLabel.Size = new System.Drawing.Size(444, 90);
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 146);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(444, 23);
            // 
            // statusLabel
            // 
            this.statusLabel.Location = new System.Drawing.Point(12, 176);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(444, 23);
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(468, 210);
            this.Controls.Add(this.searchButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.programButton);
            this.Controls.Add(this.rebootButton);
            this.Controls.Add(this.setTimeButton);
            this.Controls.Add(this.deviceLabel);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.statusLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "Upgrade Utility";
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Button searchButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button programButton;
        private System.Windows.Forms.Button rebootButton;
        private System.Windows.Forms.Button setTimeButton;
        private System.Windows.Forms.Label deviceLabel;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label statusLabel;
    }
}
