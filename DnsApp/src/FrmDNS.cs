/*
 * Runs the debug window of the DNS service: it reads saved settings into the static Service,
 * starts and stops it, and shows each lookup as a row in the list view. A 300 ms timer polls
 * Service.GetNewSessions, and ShowNewSessions merges each session into an existing row with the
 * same Key or hands it to BindSession for a new row, which sets colours, icon and the 15 columns.
 * Each row's Tag holds its Session, so later passes (MaintainList, ShowNewSessions) can update the
 * row from it. Context-menu handlers act on the first selected row's host or IP: they add or
 * remove list rules, refresh its IP, or load reverse and Whois data into it.
 */
using DnsServer;
using ProcEngine;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Common;

namespace DnsApp
{
	public partial class FrmDNS : Form
	{
		/// <summary>
		/// Sort direction for the next column-header click; every click flips it, whatever column
		/// was clicked.
		/// </summary>
		private SortOrder OrderBy = SortOrder.Ascending;

		/// <summary>
		/// Running row number shown in column 0 of new rows; ButClear_Click resets it to 0 so
		/// numbering starts again at 1.
		/// </summary>
		private int SessionCount = 0;

		/// <summary>
		/// Timer tick counter. It starts at -10 so that the tick reaching -5, about 1.5 s after
		/// load, reloads the cache once. After that it cycles from 0 to 119 and never passes
		/// through -5 again.
		/// </summary>
		private int TickCount = -10;

		/// <summary>
		/// Tooltip text currently set on the list view, kept so that mouse moves only call
		/// SetToolTip when the text changes.
		/// </summary>
		private string LastToolTip = "";

		public FrmDNS()
		{
			this.InitializeComponent();
		}

		private void FrmDNS_Load(object sender, EventArgs e)
		{
			// The saved values below must be read before the user presses Start, because
			// ButStart_Click passes Service's fields on to the running server. bool.Parse and
			// int.Parse throw on a stored value that is not a plain boolean or integer, and a
			// saved CurrentServer index past the end of the combo throws when it is assigned to
			// SelectedIndex.
			this.Text = Service.ProgramName + " (Debug)";
			// Resize is called once by hand so the list view matches the form's starting size
			// before any Resize event fires.
			this.FrmDNS_Resize(null, null);
			Helper.MainProgramName = "DNSApp";
			LVItem.FillCombo(this.CboDnsServers);
			this.CboDnsServers.SelectedIndex = int.Parse(Service.LoadSetting("CurrentServer", "0"));
			Service.BlockLookup += Service_BlockLookup;
			Extentions.ShowExceptionCallBack += Service.ShowException;
			Service.RedirectToMyPublicIP = bool.Parse(Service.LoadSetting("RedirectToMyPublicIP", "false"));
			Service.RedirectBlockIP = Service.LoadSetting("RedirectBlockIP", "127.0.0.2");
			Service.UseTrackingProtection = bool.Parse(Service.LoadSetting("UseTrackingProtection", "false"));
			Service.UseTimeSchedules = bool.Parse(Service.LoadSetting("UseTimeSchedules", "false"));
			Service.RunBlockServer = bool.Parse(Service.LoadSetting("RunBlockServer", "false"));
			Service.ClientPort = int.Parse(Service.LoadSetting("ClientPort", "53"));
			Service.ShowProcessNames = bool.Parse(Service.LoadSetting("ShowProcessNames", "false"));
			Service.AutoHide = bool.Parse(Service.LoadSetting("AutoHide", "false"));
			Service.UseWhois = bool.Parse(Service.LoadSetting("UseWhois", "false"));
			Service.ForceOurDNS = bool.Parse(Service.LoadSetting("ForceOurDNS", "false"));
			this.MUseTimeSchedules.Checked = Service.UseTimeSchedules;
			this.MUseTrackingProtection.Checked = Service.UseTrackingProtection;
			this.MShowProcessNames.Checked = Service.ShowProcessNames;
			this.MRedirectAllUDP.Checked = bool.Parse(Service.LoadSetting("RedirectAllUDP", "false"));
		}

		private void ButStop_Click(object sender, EventArgs e)
		{
			// Start is re-enabled and the server combo unlocked, so a different server can be
			// picked before the next start; the final ShowNewSessions shows any sessions queued
			// before the stop.
			Service.Stop();
			this.ButStart.Enabled = true;
			this.ButStop.Enabled = false;
			this.CboDnsServers.Enabled = true;
			this.Text = Service.ProgramName + " (Stopped) - Debug";
			this.ShowNewSessions();
		}


		private void ButStart_Click(object sender, EventArgs e)
		{
			// Settings are pushed into Service in a fixed order: both proxy addresses are checked
			// first, then Service fields are set, the buttons locked, and only then Service.Start
			// is called. On failure ButStop_Click undoes the locks; CurrentServer is saved only
			// when the start succeeds.
			this.Text = Service.ProgramName + " Starting (Debug)";
			LVItem LServer = (LVItem)this.CboDnsServers.Items[this.CboDnsServers.SelectedIndex];
			if (LServer.Name == "Custom")
			{
				// The Custom entry takes its address from the saved CustomDNS setting on each
				// start, so edits to that setting apply at the next Start without rebuilding the
				// combo.
				LServer.Value = Service.LoadSetting("CustomDNS", "192.168.1.21:53");
			}
			// Each server value is in host:port form; without a port, 53 is taken. A port that is
			// not a number leaves ServerPort at 0.
			string IP_Requested = LServer.Value.Split(':')[0];
			string RedirectIP = Helper.GetProperty("ProxyServer1", "127.0.0.1");
			string RedirectIP2 = Helper.GetProperty("ProxyServer2", "");
			int ServerPort;
			int.TryParse((LServer.Value + ":53").Split(':')[1], out ServerPort);
			bool IsIPAddress = (RedirectIP.Length == 0 || RedirectIP.Split('.').Length == 4) && RedirectIP.IndexOf(":") <= -1;
			if (!IsIPAddress)
			{
				MessageBox.Show("Please enter a valid redirect ip, default is 127.0.0.1", "Invalid address");
			}
			else
			{
				bool IsIPAddress2 = (RedirectIP2.Length == 0 || RedirectIP2.Split('.').Length == 4) && RedirectIP2.IndexOf(":") <= -1;
				if (!IsIPAddress2)
				{
					MessageBox.Show("Please enter a valid redirect ip, default is 127.0.0.1", "Invalid address");
				}
				else
				{
					// This check also fires when ProxyServer2 is left empty and RedirectBlockIP is
					// empty too, because both sides then compare equal.
					if (RedirectIP == Service.RedirectBlockIP || RedirectIP2 == Service.RedirectBlockIP)
					{
						MessageBox.Show("Sorry but the Redirect-IP and the Block Server IP addresses cannot both be the same", "Invalid address");
					}
					else
					{
						Service.ProxyIP1 = RedirectIP;
						Service.ProxyIP2 = RedirectIP2;
						Service.RedirectAllUDP = this.MRedirectAllUDP.Checked;
						Service.ServerIP = IP_Requested;
						Service.ServerPort = ServerPort;
						// ClientPort is read again here, after being loaded at start-up; if the
						// stored text is not a number, TryParse writes 0 into Service.ClientPort.
						int.TryParse(Service.LoadSetting("ClientPort", "53"), out Service.ClientPort);
						this.ButStart.Enabled = false;
						this.ButStop.Enabled = true;
						this.CboDnsServers.Enabled = false;
						Service.Start();
						// Start is checked twice: the Running flag, and then CheckRunning. If
						// either check fails, the same clean-up as the Stop button runs.
						if (!Service.Running || !Service.CheckRunning())
						{
							MessageBox.Show("Cannot start the service.\r\nMaybe another service is using the same port", "Server error");
							this.ButStop_Click(null, null);
						}
						else
						{
							this.Text = Service.ProgramName + " Running (Debug)";
							Service.SaveSetting("CurrentServer", this.CboDnsServers.SelectedIndex.ToString());
						}
					}
				}
			}
		}

		/// <summary>
		/// Subscribed to Service.BlockLookup at load. It returns false for every session and never
		/// reads the session.
		/// </summary>
		private bool Service_BlockLookup(Session oSession)
		{
			return false;
		}

		private void ButClear_Click(object sender, EventArgs e)
		{
			// Clears the numbering, the rows and the service's session data together, so row IDs
			// restart at 1 and old rows cannot be matched again. The DNS cache menu uses the same
			// Service.Clear call, but with true.
			this.SessionCount = 0;
			this.LviewDNS.Items.Clear();
			Service.Clear(false);
		}

		/// <summary>
		/// Maps a session state to an index in the DnsImages list; states not listed get image 0.
		/// RevHit/TCPTry and DomainAlias get a different image for TCP lookups (46 and 45) than for
		/// UDP (22 and 23). ShowNewSessions also sets index 38 directly, so that number must stay
		/// in step with the Allow case here.
		/// </summary>
		private int ImageIndex(SessionState State, bool TCPLookup)
		{
			switch (State)
			{
			case SessionState.Hit:
			case SessionState.VeryNew:
			case SessionState.HitPlus:
				return 20;
			case SessionState.Block:
			case SessionState.RevBlock:
				return 11;
			case SessionState.Redirect:
			case SessionState.RevRedirect:
			case SessionState.IP:
			case SessionState.RevIP:
			case SessionState.RedirectIP:
				return 13;
			case SessionState.WhoisLocal:
			case SessionState.WhoisRedirect:
			case SessionState.WhoisRedirect2:
			case SessionState.WhoisIP:
				return 19;
			case SessionState.RedirectProxy:
				return 43;
			case SessionState.IP3Try:
				return 6;
			case SessionState.IP4Try:
				return 7;
			case SessionState.RevHit:
			case SessionState.TCPTry:
				if (TCPLookup)
				{
					return 46;
				}
				return 22;
			case SessionState.DomainAlias:
				if (TCPLookup)
				{
					return 45;
				}
				return 23;
			case SessionState.Allow:
				return 38;
			case SessionState.Miss:
				return 44;
			case SessionState.TimeAllow:
				return 15;
			}
			return 0;
		}

		/// <summary>
		/// Merges each new session into the list. It scans every row for a Tag with the same Key,
		/// which costs rows × new sessions per call; ResizeListViewSession keeps the row count
		/// bounded. At most one row is updated for each session, because the scan breaks after the
		/// first match.
		/// </summary>
		private void ShowNewSessions()
		{
			Dictionary<int, Session> NewList = Service.GetNewSessions();
			foreach (int i in NewList.Keys)
			{
				bool AddSession = true;
				Session NewSess = NewList[i];
				foreach (ListViewItem lSub in this.LviewDNS.Items)
				{
					// Rows with no Tag and an empty Reverse cell are given "NULL", so MaintainList
					// and later merges, which only fill empty cells, do not write into them again.
					if (lSub.Tag == null && lSub.SubItems[11].Text.Length == 0)
					{
						lSub.SubItems[11].Text = "NULL";
					}
					if (lSub.Tag != null)
					{
						Session TheSess = (Session)lSub.Tag;
						if (TheSess.Key == NewSess.Key)
						{
							AddSession = false;
							// A merged session adds its Hits to the row's running count, or 1 when
							// Hits is 0. A row at Count 4 receiving Hits 3 shows 7; receiving Hits
							// 0 it shows 5.
							if (NewSess.Hits > 0)
							{
								TheSess.Count += NewSess.Hits;
							}
							else
							{
								TheSess.Count++;
							}
							lSub.SubItems[5].Text = TheSess.Count.ToString();
							lSub.SubItems[6].Text = NewSess.MachineName + ":" + NewSess.SessionTime.ToShortTimeString() + "    " + NewSess.MachineIP;
							if (NewSess.ReverseLookup.Length > 0 && lSub.SubItems[11].Text.Length == 0)
							{
								lSub.SubItems[11].Text = NewSess.ReverseLookup;
							}
							// A row that was shown as a Whois redirect becomes Allow once the same
							// key comes back as DomainAlias or RevHit. Its colour turns green only
							// when no explicit rule applies, and its icon changes to the Allow
							// image.
							if ((TheSess.State == SessionState.WhoisRedirect || TheSess.State == SessionState.WhoisRedirect2) && (NewSess.State == SessionState.DomainAlias || NewSess.State == SessionState.RevHit))
							{
								TheSess.State = SessionState.Allow;
								if (TheSess.Rule == Rules.None)
								{
									lSub.ForeColor = Color.Green;
								}
								lSub.ImageIndex = 38;
								lSub.SubItems[4].Text = TheSess.State.ToString() + " (" + NewSess.Hits + ")";
								AddSession = false;
							}
							else
							{
								if (TheSess.State == SessionState.Allow && (NewSess.State == SessionState.DomainAlias || NewSess.State == SessionState.WhoisRedirect || NewSess.State == SessionState.WhoisRedirect2))
								{
									lSub.SubItems[4].Text = TheSess.State.ToString() + " (" + NewSess.Hits + ")";
									AddSession = false;
								}
							}
							break;
						}
					}
				}
				if (AddSession)
				{
					this.SessionCount++;
					// The row is created with 15 empty sub-items, one for each column, because
					// BindSession writes to indices 0 to 14 by position.
					ListViewItem LView = new ListViewItem(new string[15]);
					this.BindSession(NewSess, LView, this.SessionCount);
					this.LviewDNS.Items.Add(LView);
					this.TestAutoScroll();
				}
			}
		}


		/// <summary>
		/// Like ShowNewSessions, but rows are matched by HostRequested rather than Key, and the
		/// scan does not stop at the first match. A row whose session is more than 60 seconds old
		/// loses its Tag and is no longer matched. New rows are numbered with the dictionary key
		/// instead of SessionCount.
		/// </summary>
		private void ShowNewSessionsOld()
		{
			Dictionary<int, Session> NewList = Service.GetNewSessions();
			foreach (int key in NewList.Keys)
			{
				bool AddSession = true;
				Session TestSess = NewList[key];
				foreach (ListViewItem lSub in this.LviewDNS.Items)
				{
					if (lSub.Tag != null)
					{
						Session TheSess = (Session)lSub.Tag;
						if (TheSess.HostRequested == TestSess.HostRequested)
						{
							if ((TheSess.State == SessionState.WhoisRedirect2 && TestSess.State == SessionState.WhoisRedirect2) || (TheSess.State == SessionState.WhoisRedirect && TestSess.State == SessionState.WhoisRedirect))
							{
								lSub.SubItems[4].Text = TheSess.State.ToString() + " (" + TestSess.Hits + ")";
								AddSession = false;
							}
							else
							{
								if ((TheSess.State == SessionState.WhoisRedirect2 || TheSess.State == SessionState.WhoisRedirect) && (TestSess.State == SessionState.DomainAlias || TestSess.State == SessionState.RevHit))
								{
									TheSess.State = SessionState.Allow;
									if (TheSess.Rule == Rules.None)
									{
										lSub.ForeColor = Color.Green;
									}
									lSub.ImageIndex = 38;
									lSub.SubItems[4].Text = TheSess.State.ToString() + " (" + TestSess.Hits + ")";
									AddSession = false;
								}
								else
								{
									if (TheSess.State == SessionState.Allow && (TestSess.State == SessionState.DomainAlias || TestSess.State == SessionState.WhoisRedirect || TestSess.State == SessionState.WhoisRedirect2))
									{
										lSub.SubItems[4].Text = TheSess.State.ToString() + " (" + TestSess.Hits + ")";
										AddSession = false;
									}
								}
							}
						}
						TimeSpan TT = DateTime.Now - TheSess.SessionTime;
						if (TT.TotalSeconds > 60.0)
						{
							lSub.Tag = null;
						}
					}
				}
				if (AddSession)
				{
					ListViewItem LView = new ListViewItem(new string[12]);
					this.BindSession(TestSess, LView, key);
					this.LviewDNS.Items.Add(LView);
					this.TestAutoScroll();
				}
			}
		}

		/// <summary>
		/// Fills a row from a session. A positive LVNumber also sets the ID cell and stores the
		/// session in Tag; with 0 or less the row is filled without linking it to the session.
		/// </summary>
		private void BindSession(Session S, ListViewItem L, int LVNumber)
		{
			if (LVNumber > 0)
			{
				L.SubItems[0].Text = LVNumber.ToString();
				L.Tag = S;
			}
			// An empty IPRequested means a forward lookup, shown as requested host and answer IP.
			// Otherwise it is a reverse lookup, shown as the answered host name and the IP that
			// was asked about, so the Host and IP columns keep the same meaning.
			if (S.IPRequested.Length == 0)
			{
				L.SubItems[1].Text = S.HostRequested;
				L.SubItems[2].Text = S.IPResponse;
			}
			else
			{
				L.SubItems[1].Text = S.HostResponse;
				L.SubItems[2].Text = S.IPRequested;
			}
			L.SubItems[3].Text = S.CountryCode;
			L.SubItems[4].Text = S.State.ToString();
			// Hits is moved into Count and set back to 0, so the same hits are not counted again
			// when this session object is merged later. A session with Hits 0 starts at Count 1.
			if (S.Hits > 0)
			{
				S.Count = S.Hits;
				S.Hits = 0;
			}
			else
			{
				S.Count = 1;
			}
			L.SubItems[5].Text = S.Count.ToString();
			// Colour and bold are chosen by the first matching test, in this order: Allow,
			// redirect (pink for TCP, red for UDP), protect, block, Whois, allowed states, time
			// allow, miss, then the remaining block and redirect states. A test placed later only
			// applies when every earlier one fails.
			if (S.TimeAction == ScheduleActions.Allow || S.Rule == Rules.Allow)
			{
				L.ForeColor = Color.Green;
				L.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold);
			}
			else
			{
				if (S.TCPLookup && (S.Rule == Rules.Redirect || S.TimeAction == ScheduleActions.Redirect || S.State == SessionState.Redirect || S.Mode == WhoisModes.Redirect))
				{
					L.ForeColor = Color.Pink;
					L.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold);
				}
				else
				{
					if (!S.TCPLookup && (S.Rule == Rules.Redirect || S.TimeAction == ScheduleActions.Redirect || S.State == SessionState.Redirect || S.State == SessionState.RedirectIP))
					{
						L.ForeColor = Color.Red;
						L.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold);
					}
					else
					{
						if (S.TCPLookup && (S.TimeAction == ScheduleActions.Protect || S.TimeAction == ScheduleActions.ProtectedWhois))
						{
							L.ForeColor = Color.Brown;
						}
						else
						{
							if (!S.TCPLookup && (S.TimeAction == ScheduleActions.Protect || S.TimeAction == ScheduleActions.ProtectedWhois))
							{
								L.ForeColor = Color.Brown;
								L.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold);
							}
							else
							{
								if (S.State == SessionState.RevBlock || S.State == SessionState.Block)
								{
									L.ForeColor = Color.Red;
								}
								else
								{
									if (S.Rule == Rules.Whois || S.Mode == WhoisModes.Whois)
									{
										L.ForeColor = Color.Purple;
										L.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold);
									}
									else
									{
										if (S.State == SessionState.DomainAlias || S.State == SessionState.IP4Try || S.State == SessionState.Allow)
										{
											L.ForeColor = Color.Green;
										}
										else
										{
											if (S.State == SessionState.TimeAllow)
											{
												L.ForeColor = Color.Blue;
											}
											else
											{
												if (S.State == SessionState.Miss)
												{
													L.ForeColor = Color.Red;
												}
												else
												{
													if (S.State == SessionState.Block || S.State == SessionState.RevBlock)
													{
														L.ForeColor = Color.Red;
													}
													else
													{
														if (S.State == SessionState.Redirect || S.State == SessionState.RevRedirect)
														{
															L.ForeColor = Color.Red;
															L.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold);
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			// A colour name set on the session overrides the colour chosen above, and
			// Color.FromName gives a colour that is not known by name when the name is
			// unrecognised. TCP rows also get a pale yellow background.
			if (S.ForeColour.Length > 0)
			{
				L.ForeColor = Color.FromName(S.ForeColour);
			}
			if (S.TCPLookup)
			{
				L.BackColor = Color.FromArgb(255, 255, 192);
			}
			L.SubItems[5].Text = S.Count.ToString();
			L.SubItems[6].Text = S.MachineName + ":" + S.SessionTime.ToShortTimeString() + "    " + S.MachineIP;
			L.ImageIndex = this.ImageIndex(S.State, S.TCPLookup);
			if (S.TCPLookup)
			{
				L.SubItems[7].Text = "TCP";
			}
			else
			{
				L.SubItems[7].Text = "UDP";
			}
			L.SubItems[8].Text = S.Rule.ToString();
			L.SubItems[9].Text = S.TimeAction.ToString();
			// The process cell gets "N/A " for blocked sessions when names are shown, the process
			// name when names are shown or for TCP lookups, and "Off" otherwise. Its length
			// matters, because UpdateProcessNames retries any cell shorter than 4 characters.
			if (Service.ShowProcessNames && S.Blocked)
			{
				L.SubItems[10].Text = "N/A ";
			}
			else
			{
				if (Service.ShowProcessNames || S.TCPLookup)
				{
					L.SubItems[10].Text = S.ProcessName;
				}
				else
				{
					L.SubItems[10].Text = "Off";
				}
			}
			L.SubItems[11].Text = S.ReverseLookup;
			L.SubItems[12].Text = S.Whois;
			if (S.ASN > 0)
			{
				L.SubItems[13].Text = S.ASN.ToString();
			}
			if (S.Mode != WhoisModes.Normal)
			{
				L.SubItems[14].Text = S.Mode.ToString();
			}
			L.ToolTipText = S.ToolTips;
		}

		/// <summary>
		/// Each call retries the process lookup for rows whose process cell is still under 4
		/// characters and whose IP is not 0.0.0.0. A name found is padded to at least 4 characters
		/// so it is not looked up again. Each miss adds one dot, and the fourth miss ("....")
		/// replaces the dots with "Unknown", which stops further retries.
		/// </summary>
		private void UpdateProcessNames()
		{
			foreach (ListViewItem sub in this.LviewDNS.Items)
			{
				string Source = sub.SubItems[2].Text;
				if ((Source != "0.0.0.0") && (sub.SubItems[10].Text.Length < 4))
				{
					string S = ProcessEngine.GetLocalProcessNameByIP(Source);
					if (S.Length > 0)
					{
						if (S.Length < 4)
						{
							S += "   ";
						}
						sub.SubItems[10].Text = S;
					}
					else
					{
						sub.SubItems[10].Text += ".";
						if (sub.SubItems[10].Text == "....")
						{
							sub.SubItems[10].Text = "Unknown";
						}
					}
				}
			}
		}

		/// <summary>
		/// Copies reverse-lookup and Whois results that arrived after a row was bound, writing only
		/// into cells that are still empty so edits made by the menu handlers are kept.
		/// </summary>
		private void MaintainList()
		{
			foreach (ListViewItem sub in this.LviewDNS.Items)
			{
				if (sub.Tag != null)
				{
					Session TheSess = (Session)sub.Tag;
					if (TheSess.ReverseLookup.Length > 0 && sub.SubItems[11].Text.Length == 0)
					{
						sub.SubItems[11].Text = TheSess.ReverseLookup;
					}
					if (TheSess.Whois.Length > 0 && sub.SubItems[12].Text.Length == 0)
					{
						sub.SubItems[12].Text = TheSess.Whois;
					}
				}
			}
		}


		/// <summary>
		/// Once the list passes 1000 rows, about half of the oldest rows at the top are removed.
		/// With 1001 rows, end starts at 1000 and count is 500, so the loop runs 500 times and 501
		/// rows remain.
		/// </summary>
		private void ResizeListViewSession()
		{
			if (this.LviewDNS.Items.Count > 1000)
			{
				int end;
				int count;
				for (end = this.LviewDNS.Items.Count - 1, count = end / 2; end > count; end--)
				{
					this.LviewDNS.Items[0].Remove();
				}
			}
		}

		private void toolStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
		{
		}

		/// <summary>
		/// MouseMove fires constantly, so the shared tooltip is only reset when the item under the
		/// cursor has different text. Leaving all items clears it once and then does nothing more.
		/// </summary>
		private void LviewDNS_MouseMove(object sender, MouseEventArgs e)
		{
			ListViewItem LView = this.LviewDNS.GetItemAt(e.X, e.Y);
			if (LView == null || LView.ToolTipText == null || LView.ToolTipText.Length == 0)
			{
				if (this.LastToolTip != "")
				{
					this.ToolTipsDNS.SetToolTip(this.LviewDNS, "");
					this.LastToolTip = "";
				}
			}
			else
			{
				if (this.LastToolTip != LView.ToolTipText)
				{
					this.ToolTipsDNS.SetToolTip(this.LviewDNS, LView.ToolTipText);
					this.LastToolTip = LView.ToolTipText;
				}
			}
		}

		/// <summary>
		/// Each of the three cache menu actions calls Service and then ShowNewSessions, so any
		/// sessions the action produced show up at once instead of on the next timer pass.
		/// </summary>
		private void ButLoadDNS_Click(object sender, EventArgs e)
		{
			Service.ReStartCache(true);
			this.ShowNewSessions();
		}

		private void ButSaveDNS_Click(object sender, EventArgs e)
		{
			Service.SaveDNSTable(true);
			this.ShowNewSessions();
		}

		private void ButClearDNS_Click(object sender, EventArgs e)
		{
			Service.Clear(true);
			this.ShowNewSessions();
		}

		private void MRedirectAllUDP_Click(object sender, EventArgs e)
		{
			Service.RedirectAllUDP = this.MRedirectAllUDP.Checked;
			Service.SaveSetting("RedirectAllUDP", Service.RedirectAllUDP.ToString());
		}

		/// <summary>
		/// Columns 0 (ID), 5 (count) and 13 (ASN) are sorted as numbers and all others as text. The
		/// order flips before the range check, so a click on a column past 14 still changes the
		/// direction used by the next sort.
		/// </summary>
		private void LviewDNS_ColumnClick(object sender, ColumnClickEventArgs e)
		{
			bool IntSort = false;
			if (this.OrderBy == SortOrder.Ascending)
			{
				this.OrderBy = SortOrder.Descending;
			}
			else
			{
				this.OrderBy = SortOrder.Ascending;
			}
			int ColumnClicked = e.Column;
			if (ColumnClicked > 14)
			{
				return;
			}
			if (ColumnClicked == 0 || ColumnClicked == 5 || ColumnClicked == 13)
			{
				IntSort = true;
			}
			this.LviewDNS.ListViewItemSorter = new ListViewItemComparer(e.Column, this.OrderBy, IntSort);
			this.LviewDNS.Sort();
		}

		/// <summary>
		/// Follows new rows only when the user is already near the bottom. With a height of 325,
		/// Fit is 18. With 100 rows and the top row at index 80, 80+18+4 = 102 &gt; 100, so it
		/// scrolls; with the top row at 50 the sum is 72 and the view stays put.
		/// </summary>
		private void TestAutoScroll()
		{
			int Fit = this.LviewDNS.Height / 18;
			if (this.LviewDNS.TopItem != null && this.LviewDNS.Items.Count > Fit && this.LviewDNS.TopItem.Index + Fit + 4 > this.LviewDNS.Items.Count)
			{
				this.LviewDNS.EnsureVisible(this.LviewDNS.Items.Count - 1);
			}
		}

		/// <summary>
		/// Keeps the list 74 px shorter and 30 px narrower than the form, which leaves room for the
		/// tool strip and the borders.
		/// </summary>
		private void FrmDNS_Resize(object sender, EventArgs e)
		{
			this.LviewDNS.Height = this.Height - 74;
			this.LviewDNS.Width = this.Width - 30;
		}

		/// <summary>
		/// Branches are tested in order, so a tick that matches an earlier test skips the later
		/// ones. With the 300 ms interval, ticks divisible by 3 update the title, the remaining
		/// ticks divisible by 4 (4, 8, 16, 20, 28…) pull new sessions, and tick 119, which is
		/// divisible by neither, runs upkeep and restarts the cycle at 0, about every 36 s.
		/// </summary>
		private void TimerDNS_Tick(object sender, EventArgs e)
		{
			if (Service.Running && Service.ShowProcessNames)
			{
				ProcessEngine.LoadNetStats(true, 1);
			}
			TickCount++;
			if (TickCount == -5)
			{
				Service.ReStartCache(true);
				this.ShowNewSessions();
			}
			else
			{
				// The title is also updated on negative ticks such as -9, -6 and -3, because C#
				// gives a remainder of 0 for them, though only while the service is running.
				if (TickCount % 3 == 0 && Service.Running)
				{
					this.Text = "DNS (Debug) " + Service.LastLookup + " Hits=" + Service.HitCount + " Miss=" + Service.MissCount
						+ " Cache Size=" + Service.CatcheCount() + " IP=" + Helper.MyPublicIP;
				}
				else
				{
					if (TickCount % 4 == 0 && Service.Running)
					{
						if (Service.ShowProcessNames)
						{
							ProcessEngine.LoadNetStatsUsingFile(true, 6);
							this.UpdateProcessNames();
						}
						this.ShowNewSessions();
					}
					else
					{
						if (TickCount == 119)
						{
							TickCount = 0;
							if (Service.Running)
							{
								Service.CheckRunning();
								this.ResizeListViewSession();
								this.MaintainList();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// With CheckOnClick set, the item's Checked state has already flipped by the time Click is
		/// raised, so Checked holds the new value to store and save. The same holds for the other
		/// checkbox menu handlers.
		/// </summary>
		private void MUseTrackingProtection_Click(object sender, EventArgs e)
		{
			Service.UseTrackingProtection = this.MUseTrackingProtection.Checked;
			Service.SaveSetting("UseTrackingProtection", Service.UseTrackingProtection.ToString());
		}

		/// <summary>
		/// The list action uses the host in column 1 of the first selected row and, on success,
		/// writes a status word into column 6, replacing the machine and time text. Later merges
		/// from ShowNewSessions overwrite column 6 again. The other block, allow, protect and
		/// redirect-proxy handlers follow the same pattern.
		/// </summary>
		private void MBlock_Click(object sender, EventArgs e)
		{
			if (this.LviewDNS.SelectedItems.Count > 0)
			{
				ListViewItem LItem = this.LviewDNS.SelectedItems[0];
				if (!TrackProtectionList.AddBlock(LItem.SubItems[1].Text, ""))
				{
					Service.ShowMessage("Cannot block '" + LItem.SubItems[1].Text + "'\r\nMaybe it's blocked already", "Tracking Protection List", MessageBoxIcon.Hand);
				}
				else
				{
					LItem.SubItems[6].Text = "Blocked";
				}
			}
		}

		/// <summary>
		/// On success the status cell is emptied rather than restored to the machine text.
		/// </summary>
		private void MRemoveBlock_Click(object sender, EventArgs e)
		{
			if (this.LviewDNS.SelectedItems.Count > 0)
			{
				ListViewItem LItem = this.LviewDNS.SelectedItems[0];
				if (!TrackProtectionList.RemoveBlock(LItem.SubItems[1].Text))
				{
					Service.ShowMessage("Cannot Un-block '" + LItem.SubItems[1].Text + "'\r\nAre you sure that it has been blocked ?", "Tracking Protection List", MessageBoxIcon.Hand);
				}
				else
				{
					LItem.SubItems[6].Text = "";
				}
			}
		}

		private void MAddAllow_Click(object sender, EventArgs e)
		{
			if (this.LviewDNS.SelectedItems.Count > 0)
			{
				ListViewItem LItem = this.LviewDNS.SelectedItems[0];
				if (!TrackProtectionList.AddAllow(LItem.SubItems[1].Text, ""))
				{
					Service.ShowMessage("Cannot Allow '" + LItem.SubItems[1].Text + "'\r\nAre you sure that it has been allowed already ?", "Tracking Protection List", MessageBoxIcon.Hand);
				}
				else
				{
					LItem.SubItems[6].Text = "Allow";
				}
			}
		}

		private void MRemoveAllow_Click(object sender, EventArgs e)
		{
			if (this.LviewDNS.SelectedItems.Count > 0)
			{
				ListViewItem LItem = this.LviewDNS.SelectedItems[0];
				if (!TrackProtectionList.RemoveAllow(LItem.SubItems[1].Text))
				{
					Service.ShowMessage("Cannot remove allow '" + LItem.SubItems[1].Text + "'\r\nAre you sure that it has been removed already ?", "Tracking Protection List", MessageBoxIcon.Hand);
				}
				else
				{
					LItem.SubItems[6].Text = "";
				}
			}
		}

		private void MRemoveProtect_Click(object sender, EventArgs e)
		{
			if (this.LviewDNS.SelectedItems.Count > 0)
			{
				ListViewItem LItem = this.LviewDNS.SelectedItems[0];
				if (!TrackProtectionList.RemoveProtect(LItem.SubItems[1].Text))
				{
					Service.ShowMessage("Cannot remove protect '" + LItem.SubItems[1].Text + "'\r\nAre you sure that it has not been removed already ?", "Tracking Protection List", MessageBoxIcon.Hand);
				}
				else
				{
					LItem.SubItems[6].Text = "";
				}
			}
		}

		private void MAddProtect_Click(object sender, EventArgs e)
		{
			if (this.LviewDNS.SelectedItems.Count > 0)
			{
				ListViewItem LItem = this.LviewDNS.SelectedItems[0];
				if (!TrackProtectionList.AddProtect(LItem.SubItems[1].Text, ""))
				{
					Service.ShowMessage("Cannot protect '" + LItem.SubItems[1].Text + "'\r\nAre you sure that it has been protected already ?", "Tracking Protection List", MessageBoxIcon.Hand);
				}
				else
				{
					LItem.SubItems[6].Text = "Protected";
				}
			}
		}

		private void FrmDNS_FormClosing(object sender, FormClosingEventArgs e)
		{
			Service.Stop();
		}

		/// <summary>
		/// A new, modeless settings window opens on each click, so several can be open at the same
		/// time.
		/// </summary>
		private void MAdvanced_Click(object sender, EventArgs e)
		{
			FrmSettings AdvancedSettings = new FrmSettings();
			AdvancedSettings.Show();
		}

		private void MUseTimeSchedules_Click(object sender, EventArgs e)
		{
			Service.UseTimeSchedules = this.MUseTimeSchedules.Checked;
			Service.SaveSetting("UseTimeSchedules", Service.UseTimeSchedules.ToString());
		}

		private void MRefreshCache_Click(object sender, EventArgs e)
		{
			Service.RefreshHosts();
		}

		private void LviewDNS_SelectedIndexChanged(object sender, EventArgs e)
		{
		}

		private void MShowProcessNames_Click(object sender, EventArgs e)
		{
			Service.ShowProcessNames = this.MShowProcessNames.Checked;
			Service.SaveSetting("ShowProcessNames", Service.ShowProcessNames.ToString());
		}

		private void ButHelp_Click(object sender, EventArgs e)
		{
			Helper.OpenWithShell(Helper.RootPath + "HelpDns.txt");
		}

		/// <summary>
		/// A status beginning with "r_" (the state text, lower-cased) is treated as a reverse
		/// lookup: the host column is refreshed from the IP. Otherwise the IP column is refreshed
		/// from the host. Whois is then refreshed only if the resulting IP is IPv4.
		/// </summary>
		private void MRefreshIP_Click(object sender, EventArgs e)
		{
			if (this.LviewDNS.SelectedItems.Count > 0)
			{
				ListViewItem LItem = this.LviewDNS.SelectedItems[0];
				string Status = LItem.SubItems[4].Text.ToLower();
				if (Status.StartsWith("r_"))
				{
					LItem.SubItems[1].Text = Service.RefreshSingleIP(LItem.SubItems[1].Text, LItem.SubItems[2].Text, true);
				}
				else
				{
					LItem.SubItems[2].Text = Service.RefreshSingleIP(LItem.SubItems[1].Text, LItem.SubItems[2].Text, false);
				}
				string IP = LItem.SubItems[2].Text;
				if (!Helper.IsIP4Address(IP))
				{
					return;
				}
				int ASN = 0;
				// The current country is passed by ref, so RefreshWhois can update it and the new
				// value is written back into column 3.
				string Country = this.LviewDNS.SelectedItems[0].SubItems[3].Text;
				LItem.SubItems[12].Text = WhoisServer.RefreshWhois(IP, ref Country, ref ASN);
				if (ASN > 0)
				{
					LItem.SubItems[13].Text = ASN.ToString();
				}
				LItem.SubItems[3].Text = Country;
			}
		}

		private void CboDnsServers_Click(object sender, EventArgs e)
		{
		}

		private void LviewDNS_DoubleClick(object sender, EventArgs e)
		{
			string IP = LviewDNS.SelectedItems[0].SubItems[2].Text.ChopOffAfter(" ").Trim();
			string Host = LviewDNS.SelectedItems[0].SubItems[1].Text.Trim();
			if (Host.IndexOf(" ") == -1) Service.ShowWhoisDetail(IP);
		}

		private void MAddWhoisBlock_Click(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Sets a Whois mode for every record matching the Whois name in column 12. The two counts
		/// returned are reported in the Reverse column, and "#ERROR#" is shown when no Whois record
		/// changed. A row without a Whois name only gets a message.
		/// </summary>
		private void SetWhoisMode(WhoisModes Mode)
		{
			if (this.LviewDNS.SelectedItems.Count > 0)
			{
				ListViewItem LItem = this.LviewDNS.SelectedItems[0];
				string Key = LItem.SubItems[12].Text.Trim();
				if (Key.Length > 0)
				{
					int Count = WhoisServer.SetMode(Key, Mode);
					int Count2 = Service.UpdateLookupModes(Key, Mode);
					if (Count > 0)
					{
						LItem.SubItems[14].Text = Mode.ToString();
						LItem.SubItems[11].Text = Count + " Whois records and " + Count2 + " DNS records set to " + Mode.ToString();
					}
					else
					{
						LItem.SubItems[11].Text = "#ERROR#";
					}
				}
				else
				{
					Helper.ShowMessage("Cannot " + Mode.ToString() + " Whois without a name", "Block Whois", MessageBoxIcon.Hand);
				}
			}
		}

		private void MRemoveWhoisBlock_Click(object sender, EventArgs e)
		{
		}

		private void MPreloadWhois_Click(object sender, EventArgs e)
		{
		}

		private void MprotectedWhois_Click(object sender, EventArgs e)
		{
		}

		private void MAddRedirectProxy_Click(object sender, EventArgs e)
		{
			if (this.LviewDNS.SelectedItems.Count > 0)
			{
				ListViewItem LItem = this.LviewDNS.SelectedItems[0];
				if (!TrackProtectionList.AddRedirectProxy(LItem.SubItems[1].Text, ""))
				{
					Service.ShowMessage("Cannot Redirect-Proxy '" + LItem.SubItems[1].Text + "'\r\nAre you sure that it has been redirected already ?", "Tracking Protection List", MessageBoxIcon.Hand);
				}
				else
				{
					LItem.SubItems[6].Text = "Redirect-Proxy";
				}
			}
		}

		private void MRemoveRedirectProxy_Click(object sender, EventArgs e)
		{
			if (this.LviewDNS.SelectedItems.Count > 0)
			{
				ListViewItem LItem = this.LviewDNS.SelectedItems[0];
				if (!TrackProtectionList.RemoveRedirectProxy(LItem.SubItems[1].Text))
				{
					Service.ShowMessage("Cannot remove redirect-proxy '" + LItem.SubItems[1].Text + "'\r\nAre you sure that it has been removed already ?", "Tracking Protection List", MessageBoxIcon.Hand);
				}
				else
				{
					LItem.SubItems[6].Text = "";
				}
			}
		}

		/// <summary>
		/// A click copies "IP  host" of the selected row to the clipboard, then fills missing
		/// reverse and Whois data for a dotted four-part IP other than 0.0.0.0.
		/// </summary>
		private void LviewDNS_Click(object sender, EventArgs e)
		{
			if (LviewDNS.SelectedItems.Count == 0)
				return;
			string IP = LviewDNS.SelectedItems[0].SubItems[2].Text.ChopOffAfter(" ").Trim();
			if (LviewDNS.SelectedItems.Count > 0)
			{
				if (LviewDNS.SelectedItems[0].SubItems[1].Text.Trim() != null)
					Clipboard.SetText(IP + "  " + LviewDNS.SelectedItems[0].SubItems[1].Text.Trim());
			}

			if (IP.Split('.').Length == 4 && (IP != "0.0.0.0"))
			{
				// The reverse lookup only runs when the Reverse cell is empty, so a value already
				// there is kept.
				if (LviewDNS.SelectedItems[0].SubItems[11].Text.Length == 0)
					LviewDNS.SelectedItems[0].SubItems[11].Text = Service.GetReverseLookupByIP(IP, true).ReverseLookup;

				string Country = LviewDNS.SelectedItems[0].SubItems[3].Text;

				// The Whois text found by FindWhois is tried first. Only when that text is empty
				// is RefreshWhois called, and it may also update the country and ASN.
				WhoJsonItem SI = WhoisServer.FindWhois(IP);
				LviewDNS.SelectedItems[0].SubItems[12].Text = SI.Whois;
				if (SI.ASN > 0)
					LviewDNS.SelectedItems[0].SubItems[13].Text = SI.ASN.ToString();
				if (LviewDNS.SelectedItems[0].SubItems[12].Text.Length == 0) {
					int ASN = 0;
					LviewDNS.SelectedItems[0].SubItems[12].Text = WhoisServer.RefreshWhois(IP, ref Country, ref ASN);
					if (ASN > 0)
						LviewDNS.SelectedItems[0].SubItems[13].Text = ASN.ToString();
					LviewDNS.SelectedItems[0].SubItems[3].Text = Country;
				}
			}
		}
	}
}
