/*
 * Settings window that loads each stored setting into its control when it opens. On Save it stores
 * the settings back, applies the flags to Service's live fields and saves the time-schedule grid.
 * Settings are kept as text through Service.LoadSetting and SaveSetting, and the schedules go
 * through TimeSchedules as a DataTable bound to the grid.
 */
using DnsServer;
using System;
using System.Data;
using System.Windows.Forms;

namespace DnsApp
{
	public partial class FrmSettings : Form
	{
		/// <summary>
		/// Bound to GridSchedules, so grid edits land in this table and SaveData writes them back.
		/// </summary>
		private DataTable Schedules = null;

		public FrmSettings()
		{
			this.InitializeComponent();
		}

		private void FrmSettings_Load(object sender, EventArgs e)
		{
			this.TxtCustomDNS.Text = Service.LoadSetting("CustomDNS", "192.168.1.21:53");
			this.TxtClientPort.Text = Service.LoadSetting("ClientPort", "53");
			this.TxtRedirectBlockIP.Text = Service.LoadSetting("RedirectBlockIP", "127.0.0.2");
			// bool.Parse reads, in any letter case, the "True"/"False" text that the save writes;
			// any other stored text throws here.
			this.ChkRunBlockServer.Checked = bool.Parse(Service.LoadSetting("RunBlockServer", "false"));
			this.ChkRedirectToMyPublicIP.Checked = bool.Parse(Service.LoadSetting("RedirectToMyPublicIP", "false"));
			this.ChkAutoHide.Checked = bool.Parse(Service.LoadSetting("AutoHide", "false"));
			this.ChkUseWhois.Checked = bool.Parse(Service.LoadSetting("UseWhois", "false"));
			this.ChkForceOurDNS.Checked = bool.Parse(Service.LoadSetting("ForceOurDNS", "false"));
			this.Schedules = TimeSchedules.LoadData();
			this.GridSchedules.DataSource = this.Schedules;
		}

		private void ButSave_Click(object sender, EventArgs e)
		{
			int Port;
			// Any integer text passes; other text stops the save before any setting is written.
			if (!int.TryParse(this.TxtClientPort.Text, out Port))
			{
				MessageBox.Show("Please enter a port number", "Invalid port");
				return;
			}
			// Commits a cell still being edited into Schedules before the table is saved.
			this.GridSchedules.EndEdit();
			Service.SaveSetting("CustomDNS", this.TxtCustomDNS.Text.Trim());
			Service.SaveSetting("ClientPort", Port.ToString());
			Service.SaveSetting("RedirectBlockIP", this.TxtRedirectBlockIP.Text.Trim());
			Service.SaveSetting("RunBlockServer", this.ChkRunBlockServer.Checked.ToString());
			Service.SaveSetting("RedirectToMyPublicIP", this.ChkRedirectToMyPublicIP.Checked.ToString());
			Service.SaveSetting("AutoHide", this.ChkAutoHide.Checked.ToString());
			Service.SaveSetting("UseWhois", this.ChkUseWhois.Checked.ToString());
			Service.SaveSetting("ForceOurDNS", this.ChkForceOurDNS.Checked.ToString());
			// Applied as FrmDNS_Load does; ClientPort and the Custom server are read again by Start.
			Service.RedirectBlockIP = this.TxtRedirectBlockIP.Text.Trim();
			Service.RunBlockServer = this.ChkRunBlockServer.Checked;
			Service.RedirectToMyPublicIP = this.ChkRedirectToMyPublicIP.Checked;
			Service.AutoHide = this.ChkAutoHide.Checked;
			Service.UseWhois = this.ChkUseWhois.Checked;
			Service.ForceOurDNS = this.ChkForceOurDNS.Checked;
			TimeSchedules.SaveData(this.Schedules);
			this.Close();
		}
	}
}
