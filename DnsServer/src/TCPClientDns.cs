/*
 * Answers name and address lookups that arrive as short HTTP-style requests over TCP, and accepts
 * the connections that carry them. TCPListen binds a listener on its own thread and hands every
 * accepted TcpClient to a callback. TCPClientDns takes that client and runs one exchange on a
 * managed thread: it reads a slash-separated request, resolves a host to an IP or an IP to a host,
 * applies rules, writes one reply and closes. Static fields are shared by all client instances: a
 * count of lookups in flight, the last target asked for, and the last local reverse lookup.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DnsServer
{
	/// <summary>
	/// Handles exactly one request per connection; the connection is closed on every path through
	/// Run, including exceptions.
	/// </summary>
	public class TCPClientDns
	{
		Thread TH = null;
		TcpClient Client = null;
		public TCPClientDns(TcpClient client)
		{
			this.Client = client;
			// Run does the work and Abort is handed over as the stop callback, so a stopped thread
			// also aborts the lookup held in L.
			TH = Common.ThreadManager.GetThread(Run, Abort, ThreadPriority.Normal, 20, true, "TCPClient");
		}
		/// <summary>
		/// Number of lookups in progress across all clients, kept with Interlocked; above 30, new
		/// connections are closed without a reply.
		/// </summary>
		static int RunCount = 0;
		static string LastRequest = "";
		/// <summary>
		/// Cache of one entry for LookupHost's local-network branch, shared by every client.
		/// </summary>
		static Service.Lookup LastLocalLookup = new Service.Lookup("1.2.3.4", "Localhost");
		Service.Lookup L = null;
		private void Run()
		{
			bool NoAutoHide = false;
			Session SessionTCP = null;
			byte[] buffer = new byte[4000];
			bool LookupOK = false;
			try
			{
				NetworkStream ns = Client.GetStream();
				// Gives a slow client 100 ms to send before DataAvailable is checked again; if
				// nothing has arrived by then, no reply is written and the client is closed.
				if (!ns.DataAvailable) Thread.Sleep(100);
				if (RunCount > 30)
				{
					ns.Close();
					return;
				}
				if (ns.DataAvailable)
				{
					bool ReRequest = false;
					int DnsMsgSec = 0;
					bool UseMySubDomain = false;
					string http = "";
					string RequestFrom = "";
					int Length = ns.Read(buffer, 0, buffer.Length);
					string Request = System.Text.Encoding.ASCII.GetString(buffer, 0, Length).ChopOffBefore("://");
					// Request fields by position: sp[1] is the target (an IPv4 address or a host
					// name), sp[2] the process name with %20 as spaces, then optional machine
					// name, a re-request flag and a no-auto-hide flag. Fewer than three fields is
					// logged as an ERROR session and the connection is closed.
					string[] sp = Request.Split('/');
					if (sp.Length < 3)
					{
						SessionTCP = new Session(Client.Client.RemoteEndPoint, "", "ERROR", "", "ERROR", SessionState.R_Hit, "", Client.Client.RemoteEndPoint.ToString(), UseMySubDomain, DnsMsgSec);
						Service.AddSession(SessionTCP);
						Client.Close();
						return;
					}
					// sp[1] still carries the text after its space at this point, so this command
					// is matched together with its " http" suffix.
					if (sp[1].ToLower() == ("allowallproxyserverfor20seconds http"))
					{
						Service.AllowAllProxyServerFor20Seconds();
						byte[] b3 = System.Text.Encoding.UTF8.GetBytes("HTTP/1.1 200 OK dns-reply\r\n\r\n");
						ns.Write(b3, 0, b3.Length);
						Client.Close();
						return;
					}
					string IpRequested = sp[1].Trim().ChopOffAfter(" ");
					string ProcessName = sp[2].Replace("%20", " ");
					string MachineName = sp.Length > 3 ? sp[3] : "";
					if (sp.Length > 4)
					{
						if (sp[4].ToLower() == "true") ReRequest = true;
					}
					if (sp.Length > 5)
					{
						if (sp[5].ToLower().StartsWith("true")) NoAutoHide = true;
					}
					http = "<html>";

					// A repeat of the previous target first checks the cache and waits 2 s when
					// the entry is still empty, then 200 ms more, so the lookup below can find the
					// answer that is already being resolved.
					if (IpRequested == LastRequest) // this should not happen
					{
						if (Helper.IsIP4Address(IpRequested))
						{
							L = Service.GetCacheLookupRerverse(IpRequested);
							if (L.Host.Length == 0) Thread.Sleep(2000);
						}
						else
						{
							L = Service.GetCacheLookup(IpRequested);
							if (L.IP1.Length == 0) Thread.Sleep(2000);
						}
						Thread.Sleep(200);
					}
					else LastRequest = IpRequested;

					if (Helper.IsIP4Address(IpRequested)) // Reverse lookup
					{
						// The counter is decremented in finally, so a failed lookup still releases
						// its slot.
						Interlocked.Increment(ref RunCount);
						try { L = LookupHost(IpRequested, ref LookupOK); }
						finally { Interlocked.Decrement(ref RunCount); }
						if (L.Host.Length > 0)
						{
							if (LookupOK) SessionTCP = new Session(Client.Client.RemoteEndPoint, "", IpRequested, "", L.Host, SessionState.R_Hit, ProcessName, MachineName, UseMySubDomain, DnsMsgSec);
							else SessionTCP = new Session(Client.Client.RemoteEndPoint, "", IpRequested, "", L.Host, SessionState.R_Done, ProcessName, MachineName, UseMySubDomain, 0);
							Service.BindLookupToSession(SessionTCP, L);
							if (L.ReverseLookup.Length == 0 && L.Host.ToLower().StartsWith("bad_"))
								SessionTCP.ReverseLookup = L.Host;
							SetTCPRulesAction(SessionTCP);
							// Each field has '/' removed so the client can split the body on '/';
							// the order is host/reverse/rule/country/whois/ASN/mode.
							http += L.Host.Replace("/", "") + "/" + SessionTCP.ReverseLookup.Replace("/", "") + "/" + SessionTCP.Rule + "/" + SessionTCP.CountryCode + "/" + SessionTCP.Whois.Replace("/", "") + "/" + SessionTCP.ASN + "/" + SessionTCP.Mode + "</html>";
						}
						else
						{
							string Host2 = "Unknown_" + IpRequested.Replace(".", "-");
							SessionTCP = new Session(Client.Client.RemoteEndPoint, "", IpRequested, "", Host2, SessionState.R_Done, ProcessName, MachineName, UseMySubDomain, 0);
							Common.WhoJsonItem Item = Common.WhoisServer.GetWhois(IpRequested, "", ref RequestFrom, false);
							Service.BindWhoisToSession(Item, SessionTCP);
							SetTCPRulesAction(SessionTCP);
							http += Host2 + "/Unknown/" + SessionTCP.Rule + "/" + SessionTCP.CountryCode + "/" + SessionTCP.Whois.Replace("/", "") + "/" + SessionTCP.ASN + "/" + SessionTCP.Mode + "</html>";
						}
					}
					else // Good lookup
					{
						bool FakeChromeLookup = false;
						Interlocked.Increment(ref RunCount);
						try { L = LookupIP(IpRequested, ref LookupOK, ref FakeChromeLookup); }
						finally { Interlocked.Decrement(ref RunCount); }
						if (L.IP1.Length > 0)
						{
							if (LookupOK) SessionTCP = new Session(Client.Client.RemoteEndPoint, IpRequested, "", L.IP1, "", SessionState.Hit, ProcessName, MachineName, UseMySubDomain, DnsMsgSec);
							else SessionTCP = new Session(Client.Client.RemoteEndPoint, IpRequested, "", L.IP1, "", SessionState.Done, ProcessName, MachineName, UseMySubDomain, 0);
							// These overrides come before BindLookupToSession so the session and
							// the reply both see the replaced IP1.
							if (IpRequested.ToLower().EndsWith(".onion"))
							{
								SessionTCP.State = SessionState.Tor_Network;
								SessionTCP.ToolTips = "Tor onion site";
								L.IP1 = "127.0.0.1";
							}
							if (IpRequested.ToLower().EndsWith(".abc"))
							{
								SessionTCP.ToolTips = "All '.abc' domains are blocked";
								SessionTCP.State = SessionState.Block;
								L.IP1 = Service.RedirectBlockIP;
								SessionTCP.Blocked = true;
							}
							// A resolved IP equal to BullShitReplyIP is treated as a fake answer
							// and swapped for the block redirect address.
							if (Service.BullShitReplyIP.Length > 0 && L.IP1 == Service.BullShitReplyIP)
							{
								SessionTCP.State = SessionState.FakeDNSReply;
								SessionTCP.ToolTips = "Fake DNS reply";
								SessionTCP.IPResponse = Service.RedirectBlockIP;
								L.IP1 = Service.RedirectBlockIP;
							}
							Service.BindLookupToSession(SessionTCP, L);
							SetTCPRulesAction(SessionTCP);
							http += L.IP1 + "/" + SessionTCP.ReverseLookup.Replace("/", "") + "/" + SessionTCP.Rule + "/" + SessionTCP.CountryCode + "/" + SessionTCP.Whois.Replace("/", "") + "/" + SessionTCP.ASN + "/" + SessionTCP.Mode + "</html>";
						}
						else
						{
							// An empty IP1 means nothing was resolved; the reply body is "Bad
							// Request" and the session carries RedirectBlockIP.
							if (FakeChromeLookup)
							{
								SessionTCP = new Session(Client.Client.RemoteEndPoint, IpRequested, "", Service.RedirectBlockIP, "", SessionState.Block, ProcessName, MachineName, UseMySubDomain, DnsMsgSec);
								SessionTCP.ToolTips = "Looks like a fake Chrome DNS Lookup";
								SessionTCP.ProcessName = "Chrome?";
							}
							else SessionTCP = new Session(Client.Client.RemoteEndPoint, IpRequested, "", Service.RedirectBlockIP, "", SessionState.Error, ProcessName, MachineName, UseMySubDomain, DnsMsgSec);
							http += "Bad Request</html>";
						}
					}
					// Content-Length is the character count of the body, which equals its byte
					// count once encoded as ASCII.
					string reply = "HTTP/1.1 200 OK dns-reply\r\nContent-Length: " + http.Length + "\r\n\r\n" + http;
					byte[] b = System.Text.Encoding.ASCII.GetBytes(reply);
					try
					{
						ns.Write(b, 0, b.Length);
					}
					catch (Exception)
					{
					}
				}
				if (SessionTCP != null)
				{
					// With AutoHide on, a session is only listed when the client sent the
					// no-auto-hide flag.
					if (NoAutoHide || !Service.AutoHide) Service.AddSession(SessionTCP);
					SessionTCP.Clear();
				}
				Client.Close();
			}
			catch
			{
				Client.Close();
			}
		}
		private void Abort()
		{
			if (TH != null)
			{
				try
				{
					TH.Abort();
				}
				catch (Exception)
				{
				}
			}
			if (L != null) L.Abort();
		}
		/// <summary>
		/// Sets Rule, Mode and ToolTips. During the allow-all window everything is allowed and
		/// nothing else runs. Otherwise the rule is looked up by requested host and response IP for
		/// forward lookups, or by returned host and requested IP for reverse ones. Block and time
		/// actions are not enforced for these requests; they are only recorded in the tooltip.
		/// </summary>
		private static void SetTCPRulesAction(Session SessionTCP)
		{
			bool TimeRedirection = false;
			if (Service.IsAllowFor20Seconds()) // set rule/ScheduleActions to Allow all for 20 seconds
			{
				SessionTCP.TimeAction = ScheduleActions.Allow;
				SessionTCP.Rule = Rules.Allow_All;
				SessionTCP.ToolTips = "Allow All 20 Seconds";
				SessionTCP.ForeColour = "Green";
				return;
			}
			{
				// if time action by whois or time then allow or redirect the session
				if (SessionTCP.TimeAction == ScheduleActions.Whois || SessionTCP.TimeAction == ScheduleActions.Time) TimeRedirection = true;
				// 1/12/2020 - in case of Whois redirection
				if (SessionTCP.HostRequested.Length > 0) SessionTCP.Rule = DNSHelper.GetTPLRule(SessionTCP.HostRequested, SessionTCP.IPResponse, SessionTCP.MachineName, ref SessionTCP.ToolTips, TimeRedirection);
				else SessionTCP.Rule = DNSHelper.GetTPLRule(SessionTCP.HostResponse, SessionTCP.IPRequested, SessionTCP.MachineName, ref SessionTCP.ToolTips, TimeRedirection);
				// An allow from the schedule or the rule turns off a whois block or regex redirect
				// mode.
				if (SessionTCP.TimeAction == ScheduleActions.Allow || SessionTCP.Rule == Rules.Allow)
				{
					// if time or rule allows and the mode is a block or regex redirect then clear it (since TCP-DNS was used in the request)
					if (SessionTCP.Mode == Common.WhoisModes.BlockSite || SessionTCP.Mode == Common.WhoisModes.RedirectRegex)
					{
						SessionTCP.Mode = Common.WhoisModes.RedirectOff;
					}
				}
				// A block rule under a scheduled Allow becomes Off rather than Allow.
				if (SessionTCP.TimeAction == ScheduleActions.Allow && SessionTCP.Rule == Rules.Block)
					SessionTCP.Rule = Rules.Off;
				else if (SessionTCP.TimeAction == ScheduleActions.Redirect)
					SessionTCP.ToolTips = "Did not redirect time because TCP-DNS was used";
				if (SessionTCP.TimeAction == ScheduleActions.Block) SessionTCP.ToolTips = "Did not block time because TCP-DNS was used";
				else
				{
					if (SessionTCP.Rule == Rules.Block) SessionTCP.ToolTips = "Did not block because TCP-DNS was used";
					else if (SessionTCP.Mode == Common.WhoisModes.BlockSite && Service.UseWhois && SessionTCP.Rule != Rules.Allow)
					{
						SessionTCP.ToolTips = "Did not block Whois because TCP-DNS was used";
					}
					else if (SessionTCP.TimeAction == ScheduleActions.Time) SessionTCP.ToolTips = "Did not redirect time because TCP-DNS was used";
				}
			}
		}
		/// <summary>
		/// Reverse lookup in this order: the last local answer, addresses on this machine or
		/// subnet, the reverse cache, then a DNS query plus whois. Hit is set true on every branch
		/// that answers without querying DNS.
		/// </summary>
		static private Service.Lookup LookupHost(string IP, ref bool Hit)
		{
			if (LastLocalLookup.IP1 == IP)
			{
				Hit = true;
				return LastLocalLookup;
			}
			Service.Lookup L = new Service.Lookup(IP, "Local");
			if (Helper.IsLocalMachine(IP) || Helper.IsMySubnet(IP))
			{
				if (IP == "127.0.0.1" || IP == Helper.MyIP4 || IP == "0.0.0.0") L.Host = Environment.MachineName.ToLower();else
				if (Helper.IsMuiltiCast(IP)) L.Host = "#Multicast#";
				else L = Service.GetCacheLookupRerverse(IP);
				Hit = true;
				L.CountryCode = "N/A";
				L.Whois = Helper.DnsSuffix;
				LastLocalLookup = L;
				return L;
			}
			L = Service.GetCacheLookupRerverse(IP);
			if (L.Host.Length > 0)
			{
				Hit = true;
				return L;
			}
			Common.DNSLookup lookup = Service.SafeGetHost(IP, Service.ServerIP, Service.ServerPort);
			L.ErrorMessage = lookup.ErrorMessage;
			L.Host = lookup.Host;
			string RequestFrom = "";
			Common.WhoJsonItem Item = Common.WhoisServer.GetWhois(IP, L.Host, ref RequestFrom, false);
			L.Whois = Item.Whois;
			L.ASN = Item.ASN;
			L.Mode = Item.Mode;
			L.CountryCode = Item.Country;
			// Only non-empty host names are cached, so an address that fails to resolve is queried
			// again next time.
			if (L.Host.Length > 0) Service.AddCacheLookupRerverse(IP, L.Host, Item.Whois, Item.ASN, Item.Mode, Item.Country, true, false, null);
			return L;
		}
		/// <summary>
		/// Forward lookup in this order: a forced IP for the host, the lookup cache, then a DNS
		/// query. An empty IP1 in the result means nothing was resolved.
		/// </summary>
		static private Service.Lookup LookupIP(string Host, ref bool Hit, ref bool FakeChromeLookup)
		{
			int ASN = 0;
			string Country = "";
			// 06/01/2021 - Added force
			string ForceIP = ForceIPAddress.GetIP(Host);
			if (ForceIP.Length > 0)
			{
				Hit = true;
				Common.WhoJsonItem Item = Common.WhoisServer.GetWhois(ForceIP, Host, ref Country, false);
				return new Service.Lookup(ForceIP, "", Host, Item.Whois, Item.ASN, Item.Mode, LookupTypes.None, Item.Country);
			}
			Service.Lookup L = Service.GetCacheLookup(Host);
			if (L.IP1.Length > 0)
			{
				Hit = true;
				return L;
			}
			// A name of exactly ten characters with no dot that is neither forced nor cached, e.g.
			// "abcdefghij", is flagged as a fake Chrome lookup and never sent to DNS.
			if (Host.Length == 10 && Host.IndexOf(".")==-1)
			{
				FakeChromeLookup = true;
				return new Service.Lookup("", "", Host, "", 0, Common.WhoisModes.None, LookupTypes.None, "N/A");
			}
			Common.DNSLookup lookup = Service.SafeGetIP(Host, Service.ServerIP, Service.ServerPort);
			if (lookup.IP.Length > 0)
			{
				if (Service.BullShitReplyIP.Length > 0 && lookup.IP == Service.BullShitReplyIP)
				{
					// A BullShitReplyIP answer is returned without whois and is not cached.
					return new Service.Lookup(lookup.IP, Host);
				}
				Country = CountryCodes.GetCountry(lookup.IP, Host);
				string RequestFrom = "";
				Common.WhoJsonItem Item = Common.WhoisServer.GetWhois(lookup.IP, Host, ref RequestFrom, false);
				Service.AddCacheLookup(lookup, LookupTypes.IP, Item.Whois, Item.ASN, Item.Mode, Country, null);
				return new Service.Lookup(lookup.IP, "", Host, Item.Whois, Item.ASN, Item.Mode, LookupTypes.None, Item.Country);
			}
			return new Service.Lookup("", Host);
		}
	}

	/// <summary>
	/// Binds a TcpListener on its own thread and hands each accepted client to DelCallBack. Started
	/// is true only after the bind succeeds.
	/// </summary>
	class TCPListen
	{
		DelTcpListen DelCallBack = null;	
		public string IP = "";
		public int Port = 0;
		public bool Started = false;
		TcpListener TCPServer = null;
		bool Running = false;
		Thread TH = null;
		string Name = "";
		public TCPListen(string iP, int port, string name, DelTcpListen delCallBack)
		{
			Running = true;
			this.DelCallBack = delCallBack;
			this.IP = iP;
			this.Port = port;
			this.Name = name;
			TH = new Thread(Start);
			TH.Start();
		}
		public string ErrorMsg()
		{
			// The message names the usual occupant of ports 80 and 53 when the bind fails.
			if (Port == 80) return "Did not start " + Name + " on " + IP + ":" + Port + " maybe a proxy server or IIS server is already running on this port";
			if (Port == 53) return "Did not start " + Name + " on " + IP + ":" + Port + " maybe a DNS-Server already running on this port";
			return "Did not start " + Name + " on " + IP + ":" + Port + " maybe another service is already running on this port";
		}
		public void Stop()
		{
			try
			{
				Running = false;
				// Clearing Running before stopping the listener lets the accept loop leave through
				// its !Running check.
				if (TCPServer != null && Started) TCPServer.Stop();
				if (TH != null) TH.Abort();
				Started = false;
			}
			catch
			{
			}
		}
		private void Start()
		{
			// IP must parse as an address; this runs on the listener thread, outside the try
			// block.
			IPAddress localAddr = IPAddress.Parse(IP);
			TCPServer = new TcpListener(localAddr, Port);
			try
			{
				TCPServer.Start();
				Service.LogMessage(null, "Started TCP-DNS " + IP + ":" + Port, SessionState.ServerMsg, IP, IP);
			}
			catch (Exception)
			{
				Service.LogMessage(null, "Cannot bind to TCP " + IP + ":" + Port, SessionState.Error, "Would not bind");
				Running = false;
				return;	
			}
			Started = true;
			while (Running)
			{
				TcpClient Client = null;
				try
				{
					Client = TCPServer.AcceptTcpClient();
				}
				catch (Exception)
				{
				}
				// Checked after AcceptTcpClient because Stop makes the blocked accept return, and
				// no client is passed on after that.
				if (!Running) return;
				DelCallBack(Client);
			}
			TCPServer.Stop();
		}
	}
}
