namespace DnsApp
{
    partial class FrmSettings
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
            this.TxtCustomDNS = new System.Windows.Forms.TextBox();
            this.TxtClientPort = new System.Windows.Forms.TextBox();
            this.TxtRedirectBlockIP = new System.Windows.Forms.TextBox();
            this.ChkRunBlockServer = new System.Windows.Forms.CheckBox();
            this.ChkRedirectToMyPublicIP = new System.Windows.Forms.CheckBox();
            this.ChkAutoHide = new System.Windows.Forms.CheckBox();
            this.ChkUseWhois = new System.Windows.Forms.CheckBox();
            this.ChkForceOurDNS = new System.Windows.Forms.CheckBox();
            this.LblCustomDNS = new System.Windows.Forms.Label();
            this.LblClientPort = new System.Windows.Forms.Label();
            this.LblRedirectBlockIP = new System.Windows.Forms.Label();
            this.GridSchedules = new System.Windows.Forms.DataGridView();
            this.ButSave = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.GridSchedules)).BeginInit();
            this.SuspendLayout();
            // 
            // LblCustomDNS
            // 
            this.LblCustomDNS.Location = new System.Drawing.Point(12, 15);
            this.LblCustomDNS.Name = "LblCustomDNS";
            this.LblCustomDNS.Size = new System.Drawing.Size(180, 20);
            this.LblCustomDNS.Text = "Custom DNS server (host:port)";
            // 
            // TxtCustomDNS
            // 
            this.TxtCustomDNS.Location = new System.Drawing.Point(200, 12);
            this.TxtCustomDNS.Name = "TxtCustomDNS";
            this.TxtCustomDNS.Size = new System.Drawing.Size(200, 20);
            // 
            // LblClientPort
            // 
            this.LblClientPort.Location = new System.Drawing.Point(12, 43);
            this.LblClientPort.Name = "LblClientPort";
            this.LblClientPort.Size = new System.Drawing.Size(180, 20);
            this.LblClientPort.Text = "Client port";
            // 
            // TxtClientPort
            // 
            this.TxtClientPort.Location = new System.Drawing.Point(200, 40);
            this.TxtClientPort.Name = "TxtClientPort";
            this.TxtClientPort.Size = new System.Drawing.Size(200, 20);
            // 
            // LblRedirectBlockIP
            // 
            this.LblRedirectBlockIP.Location = new System.Drawing.Point(12, 71);
            this.LblRedirectBlockIP.Name = "LblRedirectBlockIP";
            this.LblRedirectBlockIP.Size = new System.Drawing.Size(180, 20);
            this.LblRedirectBlockIP.Text = "Block server IP";
            // 
            // TxtRedirectBlockIP
            // 
            this.TxtRedirectBlockIP.Location = new System.Drawing.Point(200, 68);
            this.TxtRedirectBlockIP.Name = "TxtRedirectBlockIP";
            this.TxtRedirectBlockIP.Size = new System.Drawing.Size(200, 20);
            // 
            // ChkRunBlockServer
            // 
            this.ChkRunBlockServer.Location = new System.Drawing.Point(12, 96);
            this.ChkRunBlockServer.Name = "ChkRunBlockServer";
            this.ChkRunBlockServer.Size = new System.Drawing.Size(250, 22);
            this.ChkRunBlockServer.Text = "Run block server";
            // 
            // ChkRedirectToMyPublicIP
            // 
            this.ChkRedirectToMyPublicIP.Location = new System.Drawing.Point(12, 120);
            this.ChkRedirectToMyPublicIP.Name = "ChkRedirectToMyPublicIP";
            this.ChkRedirectToMyPublicIP.Size = new System.Drawing.Size(250, 22);
            this.ChkRedirectToMyPublicIP.Text = "Redirect to my public IP";
            // 
            // ChkAutoHide
            // 
            this.ChkAutoHide.Location = new System.Drawing.Point(12, 144);
            this.ChkAutoHide.Name = "ChkAutoHide";
            this.ChkAutoHide.Size = new System.Drawing.Size(250, 22);
            this.ChkAutoHide.Text = "Auto hide";
            // 
            // ChkUseWhois
            // 
            this.ChkUseWhois.Location = new System.Drawing.Point(12, 168);
            this.ChkUseWhois.Name = "ChkUseWhois";
            this.ChkUseWhois.Size = new System.Drawing.Size(250, 22);
            this.ChkUseWhois.Text = "Use whois";
            // 
            // ChkForceOurDNS
            // 
            this.ChkForceOurDNS.Location = new System.Drawing.Point(12, 192);
            this.ChkForceOurDNS.Name = "ChkForceOurDNS";
            this.ChkForceOurDNS.Size = new System.Drawing.Size(250, 22);
            this.ChkForceOurDNS.Text = "Force our DNS";
            // 
            // GridSchedules
            // 
            this.GridSchedules.Location = new System.Drawing.Point(12, 222);
            this.GridSchedules.Name = "GridSchedules";
            this.GridSchedules.Size = new System.Drawing.Size(660, 200);
            // 
            // ButSave
            // 
            this.ButSave.Location = new System.Drawing.Point(597, 430);
            this.ButSave.Name = "ButSave";
            this.ButSave.Size = new System.Drawing.Size(75, 25);
            this.ButSave.Text = "Save";
            this.ButSave.Click += new System.EventHandler(this.ButSave_Click);
            // 
            // FrmSettings
            // 
            this.ClientSize = new System.Drawing.Size(684, 466);
            this.Controls.Add(this.TxtCustomDNS);
            this.Controls.Add(this.TxtClientPort);
            this.Controls.Add(this.TxtRedirectBlockIP);
            this.Controls.Add(this.ChkRunBlockServer);
            this.Controls.Add(this.ChkRedirectToMyPublicIP);
            this.Controls.Add(this.ChkAutoHide);
            this.Controls.Add(this.ChkUseWhois);
            this.Controls.Add(this.ChkForceOurDNS);
            this.Controls.Add(this.LblCustomDNS);
            this.Controls.Add(this.LblClientPort);
            this.Controls.Add(this.LblRedirectBlockIP);
            this.Controls.Add(this.GridSchedules);
            this.Controls.Add(this.ButSave);
            this.Name = "FrmSettings";
            this.Text = "Setup and Time Schedules";
            this.Load += new System.EventHandler(this.FrmSettings_Load);
            ((System.ComponentModel.ISupportInitialize)(this.GridSchedules)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TextBox TxtCustomDNS;
        private System.Windows.Forms.TextBox TxtClientPort;
        private System.Windows.Forms.TextBox TxtRedirectBlockIP;
        private System.Windows.Forms.CheckBox ChkRunBlockServer;
        private System.Windows.Forms.CheckBox ChkRedirectToMyPublicIP;
        private System.Windows.Forms.CheckBox ChkAutoHide;
        private System.Windows.Forms.CheckBox ChkUseWhois;
        private System.Windows.Forms.CheckBox ChkForceOurDNS;
        private System.Windows.Forms.Label LblCustomDNS;
        private System.Windows.Forms.Label LblClientPort;
        private System.Windows.Forms.Label LblRedirectBlockIP;
        private System.Windows.Forms.DataGridView GridSchedules;
        private System.Windows.Forms.Button ButSave;
    }
}
