namespace DnsApp
{
    partial class FrmDNS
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
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmDNS));
            this.LviewDNS = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader10 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader12 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader9 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader11 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader13 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader14 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader15 = new System.Windows.Forms.ColumnHeader();
            this.PopupDNS = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.MRefreshIP = new System.Windows.Forms.ToolStripMenuItem();
            this.MRemoveBlock = new System.Windows.Forms.ToolStripMenuItem();
            this.MAddBlock = new System.Windows.Forms.ToolStripMenuItem();
            this.MAddAllow = new System.Windows.Forms.ToolStripMenuItem();
            this.MRemoveAllow = new System.Windows.Forms.ToolStripMenuItem();
            this.MAddProtect = new System.Windows.Forms.ToolStripMenuItem();
            this.MRemoveProtect = new System.Windows.Forms.ToolStripMenuItem();
            this.MAddRedirectProxy = new System.Windows.Forms.ToolStripMenuItem();
            this.MRemoveRedirectProxy = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.MAddWhoisBlock = new System.Windows.Forms.ToolStripMenuItem();
            this.MRemoveWhoisBlock = new System.Windows.Forms.ToolStripMenuItem();
            this.MprotectedWhois = new System.Windows.Forms.ToolStripMenuItem();
            this.MPreloadWhois = new System.Windows.Forms.ToolStripMenuItem();
            this.DnsImages = new System.Windows.Forms.ImageList(this.components);
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.ButStop = new System.Windows.Forms.ToolStripButton();
            this.ButStart = new System.Windows.Forms.ToolStripButton();
            this.ButClear = new System.Windows.Forms.ToolStripButton();
            this.MSettings = new System.Windows.Forms.ToolStripDropDownButton();
            this.ButLoadDNS = new System.Windows.Forms.ToolStripMenuItem();
            this.ButSaveDNS = new System.Windows.Forms.ToolStripMenuItem();
            this.ButClearDNS = new System.Windows.Forms.ToolStripMenuItem();
            this.MRefreshCache = new System.Windows.Forms.ToolStripMenuItem();
            this.MAdvanced = new System.Windows.Forms.ToolStripMenuItem();
            this.MRedirectAllUDP = new System.Windows.Forms.ToolStripMenuItem();
            this.MUseTrackingProtection = new System.Windows.Forms.ToolStripMenuItem();
            this.MUseTimeSchedules = new System.Windows.Forms.ToolStripMenuItem();
            this.MShowProcessNames = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
            this.CboDnsServers = new System.Windows.Forms.ToolStripComboBox();
            this.ButHelp = new System.Windows.Forms.ToolStripButton();
            this.TimerDNS = new System.Windows.Forms.Timer(this.components);
            this.ToolTipsDNS = new System.Windows.Forms.ToolTip(this.components);
            this.PopupDNS.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // LviewDNS
            // 
            this.LviewDNS.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader10,
            this.columnHeader4,
            this.columnHeader12,
            this.columnHeader5,
            this.columnHeader6,
            this.columnHeader7,
            this.columnHeader8,
            this.columnHeader9,
            this.columnHeader11,
            this.columnHeader13,
            this.columnHeader14,
            this.columnHeader15});
            this.LviewDNS.ContextMenuStrip = this.PopupDNS;
            this.LviewDNS.FullRowSelect = true;
            this.LviewDNS.GridLines = true;
            this.LviewDNS.Location = new System.Drawing.Point(0, 33);
            this.LviewDNS.Margin = new System.Windows.Forms.Padding(4);
            this.LviewDNS.Name = "LviewDNS";
            this.LviewDNS.Size = new System.Drawing.Size(1273, 325);
            this.LviewDNS.SmallImageList = this.DnsImages;
            this.LviewDNS.TabIndex = 1;
            this.LviewDNS.UseCompatibleStateImageBehavior = false;
            this.LviewDNS.View = System.Windows.Forms.View.Details;
            this.LviewDNS.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.LviewDNS_ColumnClick);
            this.LviewDNS.SelectedIndexChanged += new System.EventHandler(this.LviewDNS_SelectedIndexChanged);
            this.LviewDNS.Click += new System.EventHandler(this.LviewDNS_Click);
            this.LviewDNS.DoubleClick += new System.EventHandler(this.LviewDNS_DoubleClick);
            this.LviewDNS.MouseMove += new System.Windows.Forms.MouseEventHandler(this.LviewDNS_MouseMove);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "ID";
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Host";
            this.columnHeader2.Width = 164;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "IP";
            this.columnHeader3.Width = 110;
            // 
            // columnHeader10
            // 
            this.columnHeader10.Text = "Cty";
            this.columnHeader10.Width = 45;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "State";
            this.columnHeader4.Width = 80;
            // 
            // columnHeader12
            // 
            this.columnHeader12.Text = "";
            this.columnHeader12.Width = 35;
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Machine";
            this.columnHeader5.Width = 90;
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "DNS";
            this.columnHeader6.Width = 45;
            // 
            // columnHeader7
            // 
            this.columnHeader7.Text = "TPL";
            // 
            // columnHeader8
            // 
            this.columnHeader8.Text = "Schedule";
            this.columnHeader8.Width = 80;
            // 
            // columnHeader9
            // 
            this.columnHeader9.Text = "Process";
            this.columnHeader9.Width = 80;
            // 
            // columnHeader11
            // 
            this.columnHeader11.Text = "Reverse";
            this.columnHeader11.Width = 120;
            // 
            // columnHeader13
            // 
            this.columnHeader13.Text = "Whois";
            this.columnHeader13.Width = 150;
            // 
            // columnHeader14
            // 
            this.columnHeader14.Text = "ASN";
            // 
            // columnHeader15
            // 
            this.columnHeader15.Text = "Mode";
            this.columnHeader15.Width = 80;
            // 
            // PopupDNS
            // 
            this.PopupDNS.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MRefreshIP,
            this.MRemoveBlock,
            this.MAddBlock,
            this.MAddAllow,
            this.MRemoveAllow,
            this.MAddProtect,
            this.MRemoveProtect,
            this.MAddRedirectProxy,
            this.MRemoveRedirectProxy,
            this.toolStripSeparator1,
            this.MAddWhoisBlock,
            this.MRemoveWhoisBlock,
            this.MprotectedWhois,
            this.MPreloadWhois});
            this.PopupDNS.Name = "PopupDNS";
            this.PopupDNS.Size = new System.Drawing.Size(234, 322);
            // 
            // MRefreshIP
            // 
            this.MRefreshIP.Image = global::DnsApp.Properties.Resources._112_RefreshArrow_Blue;
            this.MRefreshIP.Name = "MRefreshIP";
            this.MRefreshIP.Size = new System.Drawing.Size(233, 24);
            this.MRefreshIP.Text = "Refresh IP";
            this.MRefreshIP.Click += new System.EventHandler(this.MRefreshIP_Click);
            // 
            // MRemoveBlock
            // 
            this.MRemoveBlock.Image = global::DnsApp.Properties.Resources.Annotate_Default;
            this.MRemoveBlock.Name = "MRemoveBlock";
            this.MRemoveBlock.Size = new System.Drawing.Size(233, 24);
            this.MRemoveBlock.Text = "Unblock";
            this.MRemoveBlock.Click += new System.EventHandler(this.MRemoveBlock_Click);
            // 
            // MAddBlock
            // 
            this.MAddBlock.Image = global::DnsApp.Properties.Resources.Annotate_Error;
            this.MAddBlock.Name = "MAddBlock";
            this.MAddBlock.Size = new System.Drawing.Size(233, 24);
            this.MAddBlock.Text = "Block";
            this.MAddBlock.Click += new System.EventHandler(this.MBlock_Click);
            // 
            // MAddAllow
            // 
            this.MAddAllow.Image = global::DnsApp.Properties.Resources._1532_Flag_Green;
            this.MAddAllow.Name = "MAddAllow";
            this.MAddAllow.Size = new System.Drawing.Size(233, 24);
            this.MAddAllow.Text = "Add Allow";
            this.MAddAllow.Click += new System.EventHandler(this.MAddAllow_Click);
            // 
            // MRemoveAllow
            // 
            this.MRemoveAllow.Image = global::DnsApp.Properties.Resources._1532_Flag_Red;
            this.MRemoveAllow.Name = "MRemoveAllow";
            this.MRemoveAllow.Size = new System.Drawing.Size(233, 24);
            this.MRemoveAllow.Text = "Remove Allow";
            this.MRemoveAllow.Click += new System.EventHandler(this.MRemoveAllow_Click);
            // 
            // MAddProtect
            // 
            this.MAddProtect.Image = global::DnsApp.Properties.Resources.Annotate_QuestionRed;
            this.MAddProtect.Name = "MAddProtect";
            this.MAddProtect.Size = new System.Drawing.Size(233, 24);
            this.MAddProtect.Text = "Add Protect";
            this.MAddProtect.Click += new System.EventHandler(this.MAddProtect_Click);
            // 
            // MRemoveProtect
            // 
            this.MRemoveProtect.Image = ((System.Drawing.Image)(resources.GetObject("MRemoveProtect.Image")));
            this.MRemoveProtect.Name = "MRemoveProtect";
            this.MRemoveProtect.Size = new System.Drawing.Size(233, 24);
            this.MRemoveProtect.Text = "Remove Protect";
            this.MRemoveProtect.Click += new System.EventHandler(this.MRemoveProtect_Click);
            // 
            // MAddRedirectProxy
            // 
            this.MAddRedirectProxy.Image = global::DnsApp.Properties.Resources._20;
            this.MAddRedirectProxy.Name = "MAddRedirectProxy";
            this.MAddRedirectProxy.Size = new System.Drawing.Size(233, 24);
            this.MAddRedirectProxy.Text = "Add Redirect-Proxy";
            this.MAddRedirectProxy.Click += new System.EventHandler(this.MAddRedirectProxy_Click);
            // 
            // MRemoveRedirectProxy
            // 
            this.MRemoveRedirectProxy.Image = global::DnsApp.Properties.Resources._20_5;
            this.MRemoveRedirectProxy.Name = "MRemoveRedirectProxy";
            this.MRemoveRedirectProxy.Size = new System.Drawing.Size(233, 24);
            this.MRemoveRedirectProxy.Text = "Remove Redirect-Proxy";
            this.MRemoveRedirectProxy.Click += new System.EventHandler(this.MRemoveRedirectProxy_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(230, 6);
            // 
            // MAddWhoisBlock
            // 
            this.MAddWhoisBlock.Image = ((System.Drawing.Image)(resources.GetObject("MAddWhoisBlock.Image")));
            this.MAddWhoisBlock.Name = "MAddWhoisBlock";
            this.MAddWhoisBlock.Size = new System.Drawing.Size(233, 24);
            this.MAddWhoisBlock.Text = "Block Whois";
            this.MAddWhoisBlock.Visible = false;
            this.MAddWhoisBlock.Click += new System.EventHandler(this.MAddWhoisBlock_Click);
            // 
            // MRemoveWhoisBlock
            // 
            this.MRemoveWhoisBlock.Image = ((System.Drawing.Image)(resources.GetObject("MRemoveWhoisBlock.Image")));
            this.MRemoveWhoisBlock.Name = "MRemoveWhoisBlock";
            this.MRemoveWhoisBlock.Size = new System.Drawing.Size(233, 24);
            this.MRemoveWhoisBlock.Text = "UnBlock Whois";
            this.MRemoveWhoisBlock.Visible = false;
            this.MRemoveWhoisBlock.Click += new System.EventHandler(this.MRemoveWhoisBlock_Click);
            // 
            // MprotectedWhois
            // 
            this.MprotectedWhois.Name = "MprotectedWhois";
            this.MprotectedWhois.Size = new System.Drawing.Size(233, 24);
            this.MprotectedWhois.Text = "Protected Whois";
            this.MprotectedWhois.Visible = false;
            this.MprotectedWhois.Click += new System.EventHandler(this.MprotectedWhois_Click);
            // 
            // MPreloadWhois
            // 
            this.MPreloadWhois.Name = "MPreloadWhois";
            this.MPreloadWhois.Size = new System.Drawing.Size(233, 24);
            this.MPreloadWhois.Text = "Preload Whois";
            this.MPreloadWhois.Visible = false;
            this.MPreloadWhois.Click += new System.EventHandler(this.MPreloadWhois_Click);
            // 
            // DnsImages
            // 
            this.DnsImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("DnsImages.ImageStream")));
            this.DnsImages.TransparentColor = System.Drawing.Color.Transparent;
            this.DnsImages.Images.SetKeyName(0, "1.jpg");
            this.DnsImages.Images.SetKeyName(1, "2.jpg");
            this.DnsImages.Images.SetKeyName(2, "3.jpg");
            this.DnsImages.Images.SetKeyName(3, "4.jpg");
            this.DnsImages.Images.SetKeyName(4, "5.jpg");
            this.DnsImages.Images.SetKeyName(5, "6.jpg");
            this.DnsImages.Images.SetKeyName(6, "7.jpg");
            this.DnsImages.Images.SetKeyName(7, "8.jpg");
            this.DnsImages.Images.SetKeyName(8, "9.jpg");
            this.DnsImages.Images.SetKeyName(9, "10.jpg");
            this.DnsImages.Images.SetKeyName(10, "11.jpg");
            this.DnsImages.Images.SetKeyName(11, "12.jpg");
            this.DnsImages.Images.SetKeyName(12, "13.jpg");
            this.DnsImages.Images.SetKeyName(13, "14.jpg");
            this.DnsImages.Images.SetKeyName(14, "15.jpg");
            this.DnsImages.Images.SetKeyName(15, "16.jpg");
            this.DnsImages.Images.SetKeyName(16, "17.jpg");
            this.DnsImages.Images.SetKeyName(17, "18.jpg");
            this.DnsImages.Images.SetKeyName(18, "19.jpg");
            this.DnsImages.Images.SetKeyName(19, "20.jpg");
            this.DnsImages.Images.SetKeyName(20, "21.jpg");
            this.DnsImages.Images.SetKeyName(21, "22.jpg");
            this.DnsImages.Images.SetKeyName(22, "23.jpg");
            this.DnsImages.Images.SetKeyName(23, "24.jpg");
            this.DnsImages.Images.SetKeyName(24, "25.jpg");
            this.DnsImages.Images.SetKeyName(25, "26.jpg");
            this.DnsImages.Images.SetKeyName(26, "27.jpg");
            this.DnsImages.Images.SetKeyName(27, "28.jpg");
            this.DnsImages.Images.SetKeyName(28, "29.jpg");
            this.DnsImages.Images.SetKeyName(29, "30.jpg");
            this.DnsImages.Images.SetKeyName(30, "31.jpg");
            this.DnsImages.Images.SetKeyName(31, "32.jpg");
            this.DnsImages.Images.SetKeyName(32, "33.jpg");
            this.DnsImages.Images.SetKeyName(33, "34.jpg");
            this.DnsImages.Images.SetKeyName(34, "35.jpg");
            this.DnsImages.Images.SetKeyName(35, "36.jpg");
            this.DnsImages.Images.SetKeyName(36, "37.jpg");
            this.DnsImages.Images.SetKeyName(37, "admin.jpg");
            this.DnsImages.Images.SetKeyName(38, "Blockers.ico");
            this.DnsImages.Images.SetKeyName(39, "Blockers.png");
            this.DnsImages.Images.SetKeyName(40, "Clear.ico");
            this.DnsImages.Images.SetKeyName(41, "js2.jpg");
            this.DnsImages.Images.SetKeyName(42, "Settings.ico");
            this.DnsImages.Images.SetKeyName(43, "Start.ico");
            this.DnsImages.Images.SetKeyName(44, "Stop.ico");
            this.DnsImages.Images.SetKeyName(45, "tcphit.jpg");
            this.DnsImages.Images.SetKeyName(46, "tcpmiss.jpg");
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ButStop,
            this.ButStart,
            this.ButClear,
            this.MSettings,
            this.toolStripLabel1,
            this.CboDnsServers,
            this.ButHelp});
            this.toolStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(1315, 28);
            this.toolStrip1.TabIndex = 2;
            this.toolStrip1.Text = "toolStrip1";
            this.toolStrip1.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.toolStrip1_ItemClicked);
            // 
            // ButStop
            // 
            this.ButStop.Enabled = false;
            this.ButStop.Image = ((System.Drawing.Image)(resources.GetObject("ButStop.Image")));
            this.ButStop.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ButStop.Name = "ButStop";
            this.ButStop.Size = new System.Drawing.Size(60, 24);
            this.ButStop.Text = "Stop";
            this.ButStop.Click += new System.EventHandler(this.ButStop_Click);
            // 
            // ButStart
            // 
            this.ButStart.Image = ((System.Drawing.Image)(resources.GetObject("ButStart.Image")));
            this.ButStart.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ButStart.Name = "ButStart";
            this.ButStart.Size = new System.Drawing.Size(60, 24);
            this.ButStart.Text = "Start";
            this.ButStart.Click += new System.EventHandler(this.ButStart_Click);
            // 
            // ButClear
            // 
            this.ButClear.Image = ((System.Drawing.Image)(resources.GetObject("ButClear.Image")));
            this.ButClear.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ButClear.Name = "ButClear";
            this.ButClear.Size = new System.Drawing.Size(63, 24);
            this.ButClear.Text = "Clear";
            this.ButClear.Click += new System.EventHandler(this.ButClear_Click);
            // 
            // MSettings
            // 
            this.MSettings.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ButLoadDNS,
            this.ButSaveDNS,
            this.ButClearDNS,
            this.MRefreshCache,
            this.MAdvanced,
            this.MRedirectAllUDP,
            this.MUseTrackingProtection,
            this.MUseTimeSchedules,
            this.MShowProcessNames});
            this.MSettings.Image = ((System.Drawing.Image)(resources.GetObject("MSettings.Image")));
            this.MSettings.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.MSettings.Name = "MSettings";
            this.MSettings.Size = new System.Drawing.Size(91, 24);
            this.MSettings.Text = "Settings";
            // 
            // ButLoadDNS
            // 
            this.ButLoadDNS.Image = global::DnsApp.Properties.Resources.openHS;
            this.ButLoadDNS.Name = "ButLoadDNS";
            this.ButLoadDNS.Size = new System.Drawing.Size(275, 24);
            this.ButLoadDNS.Text = "Load DNS Cache";
            this.ButLoadDNS.Click += new System.EventHandler(this.ButLoadDNS_Click);
            // 
            // ButSaveDNS
            // 
            this.ButSaveDNS.Image = global::DnsApp.Properties.Resources.saveHS;
            this.ButSaveDNS.Name = "ButSaveDNS";
            this.ButSaveDNS.Size = new System.Drawing.Size(275, 24);
            this.ButSaveDNS.Text = "Save DNS Cache";
            this.ButSaveDNS.Click += new System.EventHandler(this.ButSaveDNS_Click);
            // 
            // ButClearDNS
            // 
            this.ButClearDNS.Image = global::DnsApp.Properties.Resources.CutHS;
            this.ButClearDNS.Name = "ButClearDNS";
            this.ButClearDNS.Size = new System.Drawing.Size(275, 24);
            this.ButClearDNS.Text = "Clear DNS Cache";
            this.ButClearDNS.Click += new System.EventHandler(this.ButClearDNS_Click);
            // 
            // MRefreshCache
            // 
            this.MRefreshCache.Image = global::DnsApp.Properties.Resources.Refresh1;
            this.MRefreshCache.Name = "MRefreshCache";
            this.MRefreshCache.Size = new System.Drawing.Size(275, 24);
            this.MRefreshCache.Text = "Refresh DNS Cache";
            this.MRefreshCache.Click += new System.EventHandler(this.MRefreshCache_Click);
            // 
            // MAdvanced
            // 
            this.MAdvanced.Image = global::DnsApp.Properties.Resources.EditInformationHS;
            this.MAdvanced.Name = "MAdvanced";
            this.MAdvanced.Size = new System.Drawing.Size(275, 24);
            this.MAdvanced.Text = "Setup and Time Schedules";
            this.MAdvanced.Click += new System.EventHandler(this.MAdvanced_Click);
            // 
            // MRedirectAllUDP
            // 
            this.MRedirectAllUDP.CheckOnClick = true;
            this.MRedirectAllUDP.Name = "MRedirectAllUDP";
            this.MRedirectAllUDP.Size = new System.Drawing.Size(275, 24);
            this.MRedirectAllUDP.Text = "Redirect All Lookup\'s to Proxy";
            this.MRedirectAllUDP.Click += new System.EventHandler(this.MRedirectAllUDP_Click);
            // 
            // MUseTrackingProtection
            // 
            this.MUseTrackingProtection.CheckOnClick = true;
            this.MUseTrackingProtection.Name = "MUseTrackingProtection";
            this.MUseTrackingProtection.Size = new System.Drawing.Size(275, 24);
            this.MUseTrackingProtection.Text = "Tracking Protection (TPL) All";
            this.MUseTrackingProtection.Click += new System.EventHandler(this.MUseTrackingProtection_Click);
            // 
            // MUseTimeSchedules
            // 
            this.MUseTimeSchedules.CheckOnClick = true;
            this.MUseTimeSchedules.Name = "MUseTimeSchedules";
            this.MUseTimeSchedules.Size = new System.Drawing.Size(275, 24);
            this.MUseTimeSchedules.Text = "Use Time Schedules";
            this.MUseTimeSchedules.Click += new System.EventHandler(this.MUseTimeSchedules_Click);
            // 
            // MShowProcessNames
            // 
            this.MShowProcessNames.CheckOnClick = true;
            this.MShowProcessNames.Name = "MShowProcessNames";
            this.MShowProcessNames.Size = new System.Drawing.Size(275, 24);
            this.MShowProcessNames.Text = "Show Process Names";
            this.MShowProcessNames.Click += new System.EventHandler(this.MShowProcessNames_Click);
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 2);
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new System.Drawing.Size(58, 20);
            this.toolStripLabel1.Text = " Server ";
            // 
            // CboDnsServers
            // 
            this.CboDnsServers.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CboDnsServers.Name = "CboDnsServers";
            this.CboDnsServers.Size = new System.Drawing.Size(132, 28);
            this.CboDnsServers.Click += new System.EventHandler(this.CboDnsServers_Click);
            // 
            // ButHelp
            // 
            this.ButHelp.Image = ((System.Drawing.Image)(resources.GetObject("ButHelp.Image")));
            this.ButHelp.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ButHelp.Name = "ButHelp";
            this.ButHelp.Size = new System.Drawing.Size(61, 24);
            this.ButHelp.Text = "Help";
            this.ButHelp.Click += new System.EventHandler(this.ButHelp_Click);
            // 
            // TimerDNS
            // 
            this.TimerDNS.Enabled = true;
            this.TimerDNS.Interval = 300;
            this.TimerDNS.Tick += new System.EventHandler(this.TimerDNS_Tick);
            // 
            // FrmDNS
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1315, 442);
            this.Controls.Add(this.toolStrip1);
            this.Controls.Add(this.LviewDNS);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "FrmDNS";
            this.Text = "Virus-Guard DNS Server";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmDNS_FormClosing);
            this.Load += new System.EventHandler(this.FrmDNS_Load);
            this.Resize += new System.EventHandler(this.FrmDNS_Resize);
            this.PopupDNS.ResumeLayout(false);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ListView LviewDNS;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton ButStop;
        private System.Windows.Forms.ToolStripButton ButStart;
        private System.Windows.Forms.ToolStripButton ButClear;
        private System.Windows.Forms.ToolStripDropDownButton MSettings;
        private System.Windows.Forms.Timer TimerDNS;
        private System.Windows.Forms.ToolStripMenuItem ButLoadDNS;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.ColumnHeader columnHeader5;
        private System.Windows.Forms.ToolStripLabel toolStripLabel1;
        private System.Windows.Forms.ImageList DnsImages;
        private System.Windows.Forms.ToolTip ToolTipsDNS;
        private System.Windows.Forms.ToolStripMenuItem ButSaveDNS;
        private System.Windows.Forms.ToolStripMenuItem ButClearDNS;
        private System.Windows.Forms.ToolStripMenuItem MRedirectAllUDP;
        private System.Windows.Forms.ToolStripMenuItem MAdvanced;
        private System.Windows.Forms.ColumnHeader columnHeader6;
        private System.Windows.Forms.ToolStripComboBox CboDnsServers;
        private System.Windows.Forms.ToolStripMenuItem MUseTrackingProtection;
        private System.Windows.Forms.ContextMenuStrip PopupDNS;
        private System.Windows.Forms.ToolStripMenuItem MAddBlock;
        private System.Windows.Forms.ToolStripMenuItem MRemoveBlock;
        private System.Windows.Forms.ToolStripMenuItem MAddProtect;
        private System.Windows.Forms.ToolStripMenuItem MAddAllow;
        private System.Windows.Forms.ToolStripMenuItem MRemoveAllow;
        private System.Windows.Forms.ToolStripMenuItem MRemoveProtect;
        private System.Windows.Forms.ColumnHeader columnHeader7;
        private System.Windows.Forms.ToolStripMenuItem MUseTimeSchedules;
        private System.Windows.Forms.ColumnHeader columnHeader8;
        private System.Windows.Forms.ColumnHeader columnHeader9;
        private System.Windows.Forms.ToolStripMenuItem MRefreshCache;
        private System.Windows.Forms.ColumnHeader columnHeader10;
        private System.Windows.Forms.ColumnHeader columnHeader11;
        private System.Windows.Forms.ToolStripMenuItem MShowProcessNames;
        private System.Windows.Forms.ToolStripButton ButHelp;
        private System.Windows.Forms.ToolStripMenuItem MAddWhoisBlock;
        private System.Windows.Forms.ToolStripMenuItem MRemoveWhoisBlock;
        private System.Windows.Forms.ToolStripMenuItem MRefreshIP;
        private System.Windows.Forms.ColumnHeader columnHeader12;
        private System.Windows.Forms.ColumnHeader columnHeader13;
        private System.Windows.Forms.ColumnHeader columnHeader14;
        private System.Windows.Forms.ColumnHeader columnHeader15;
        private System.Windows.Forms.ToolStripMenuItem MPreloadWhois;
        private System.Windows.Forms.ToolStripMenuItem MprotectedWhois;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem MAddRedirectProxy;
        private System.Windows.Forms.ToolStripMenuItem MRemoveRedirectProxy;
    }
}
