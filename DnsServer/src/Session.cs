/*
 * Handles a single DNS request end to end and holds the record the server keeps for it. The
 * constructor taking raw request bytes picks forward or reverse handling and hands Lookup or
 * LookupReverse to a worker thread. Each worker tries local answers first: its own machine name,
 * proxy names, earlier fake names, forced IPs, the cache and the system resolver. Only then do
 * DoLookup or DoLookupReverse ask the upstream server. Most paths end in SendMakeLookupReply or
 * SendLookupReverseReply, where tracking-protection rules, time schedules and whois mode decide
 * the IP or PTR name sent, the session goes to Service.AddSession and the bytes go out through
 * IP4TrySendAndReset; Clear runs last because those builders need RemoteEndPoint and RequestBytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DnsServer
{
    /// <summary>
    /// Public fields are filled while the request is handled and the object is then passed to
    /// Service.AddSession; several branches only write ToolTips when it is still empty, so the
    /// first text set wins.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Cleared by the auto-hide branches once a name or address keeps failing past their count,
        /// so repeated dead lookups stop showing.
        /// </summary>
        public bool Visible = true;
        public string CountryCode = "";
        public string ReverseLookup = "";
        public string Whois = "";
        public int ASN = 0;
        /// <summary>
        /// Whois classification; Bad drives the whois block in SendMakeLookupReply when
        /// Service.UseWhois is on, and Bad or Chip are raised to WhiteList on the allow paths.
        /// </summary>
        public Common.WhoisModes Mode = Common.WhoisModes.Private;
        public string ProcessName = "";
        /// <summary>
        /// Set only by the cache-reload constructor; it is part of Key, so reloaded and live
        /// records for the same host do not share a key.
        /// </summary>
        public bool TCPLookup = false;
        public bool Blocked = false;
        public string MachineName = "";   // who tryed to access the IP
        public int Count = 0;
        public string MachineIP = "";   // who tryed to access the IP
        /// <summary>
        /// Drives Key, the tooltip chosen in the reload constructor and the blocking branches in
        /// SendMakeLookupReply; Error skips that block section.
        /// </summary>
        public SessionState State = SessionState.None;
        public string Flags = "";
        /// <summary>
        /// Result of DNSHelper.GetTPLRule; Allow skips all blocking in both reply builders, Block
        /// selects the blocked reply.
        /// </summary>
        public Rules Rule = Rules.None;
        /// <summary>
        /// Time-schedule decision for the client; Filter_Allow also skips all blocking, and the
        /// value is part of Key except for error and marker records.
        /// </summary>
        public ScheduleActions TimeAction = ScheduleActions.Undecided;
        public string HostRequested = "";
        /// <summary>
        /// Used instead of HostRequested for the bad-item list, the cache key and the repeat check
        /// in DoLookup, so a suffixed and an unsuffixed name are treated as one.
        /// </summary>
        public string ShortHostName = "";   // same as HostRequested but without Domian()
        public string IPRequested = "";
        public string HostResponse = "";
        public string IPResponse = "";
        public string ToolTips = "";
        public string ForeColour = "";
        public int Hits = 0;
        /// <summary>
        /// Captured when the object is created, not when the reply is sent.
        /// </summary>
        public DateTime SessionTime = DateTime.Now;

        public string Key
        {
            get
            {
                string StateName;

                // The current millisecond is appended so two server messages rarely share a key;
                // two in the same millisecond still can.
                if (State == SessionState.ServerMsg)
                    return HostRequested + HostResponse + DateTime.Now.Millisecond;   // we never want those records removed

                // no host any more 01-06-12
                if (ProcessName == "Chrome?")
                {
                    // Reading Key resets Hits to zero for records carrying this marker process
                    // name, so the getter has a side effect; the host is left out, so all such
                    // records from one client and state match.
                    Hits = 0;
                    return "Chrome" + State + MachineIP + TCPLookup;      // we only want a one off reply in our arrays
                }

                // Error records keep the requested host but leave out TimeAction.
                if (State == SessionState.Error)
                {
                    return HostRequested + State + MachineIP + TCPLookup;
                }


                // Lower-cased enum name, so the comparison below matches Hit and R_Hit.
                StateName = State.ToString().ToLower();

                if (StateName == "hit" || StateName == "r_hit")
                    StateName = "done";  // we use hits a lot and resent them anyway  (use last in done)


                // Forward lookups key on the requested host; reverse lookups, which have
                // IPRequested set, key on the answered host name instead.
                if (IPRequested.Length == 0)
                    return HostRequested + StateName + MachineIP + TCPLookup + TimeAction;

                return HostResponse + StateName + MachineIP + TCPLookup + TimeAction;
            }
        }

        /// <summary>
        /// A session built from a reverse request also has HostRequested set to its in-addr.arpa
        /// name, so it shows that name with IPResponse; the second branch is reached only when
        /// HostRequested is empty.
        /// </summary>
        public override string ToString()
        {
            if (HostRequested.Length > 0)
                return HostRequested + " " + IPResponse;    // dns-lookup

            if (IPRequested.Length > 0)     // this one has a reverse lookup in it
                return IPRequested + " " + HostResponse;

            return State.ToString();

        }



        /// <summary>
        /// Drops the endpoint and request bytes after the reply; MakeHead, MakeFakePtr, the ID copy
        /// in DoLookup and IP4TrySendAndReset all read them, so they must run before this.
        /// </summary>
        internal void Clear()
        {
            RemoteEndPoint = null;
            RequestBytes = null;
        }


        //******************************************************************
        // json reload, The remote-end and Request-Byted are null
        // used from: ProcessEntryThread AddSessionFromCache()
        public Session(EndPoint remoteEndPoint, string hostRequested, string iPRequested, string ipResponse, string hostResponse, SessionState state, string processName, string machineIP, bool visible, int hits)
        {
            // Builds a record from cached values without starting a lookup thread. When machineIP
            // is empty the machine name is taken from the endpoint text and MachineIP is filled
            // through the ref argument; the time action is worked out once here.
            Hits = hits;
            Visible = visible;
            MachineIP = machineIP;
            ProcessName = processName;
            HostRequested = hostRequested;
            IPRequested = iPRequested;
            IPResponse = ipResponse;
            HostResponse = hostResponse;
            State = state;

            if (MachineIP.Length > 0)
                MachineName = Service.GetMachineName(machineIP, ref MachineIP);
            else
                MachineName = Service.GetMachineName(remoteEndPoint.ToString(), ref MachineIP);

            TimeAction = TimeSchedules.GetTimeAction(MachineIP, MachineName, Service.UseTimeSchedules, ref Flags);

            
            // Every record from this constructor is marked as TCP, which also prefixes its
            // tooltip.
            TCPLookup = true;

            ToolTips = "DNS on TCP ";

            // States with no label below, such as Start or Redirect, are logged as an error and
            // keep the bare prefix text.
            if (State == SessionState.Hit)
                ToolTips += "Hit";
            else if (State == SessionState.R_Hit)
                ToolTips += "Reverse lookup Hit";
            else if (State == SessionState.Done)
                ToolTips += "missed";
            else if (State == SessionState.R_Done)
                ToolTips += "Reverse lookup missed";
            else if (State == SessionState.Error)
                ToolTips += "error";
            else if (State == SessionState.R_Error)
                ToolTips += "Reverse lookup error";
            else if (State == SessionState.Block)
                ToolTips +="Block TCP";
            else if (State == SessionState.R_Block)
                ToolTips +="Reverse Block TCP";
            else if (State == SessionState.Late)
                ToolTips +="Late Reply";
            else
                Service.LogMessage( remoteEndPoint, "No tooltips for state " + State.ToString(), SessionState.Error, "");
        }



        // used i server for not-lookup eg local blocking
        // only used by AddDnsBlockSession
        public Session(EndPoint remoteEndPoint, string Msg, SessionState state, string toolTips, string IP)
        {
            // Record for a reply the server decided locally: no thread, no RequestBytes, and
            // MachineIP stays empty when no endpoint is given.
            HostRequested = Msg;
            State = state;
            IPResponse = IP;
            ToolTips = toolTips;
            ProcessName = "DNS-Server";
            if (remoteEndPoint != null)
                MachineName = Service.GetMachineName(remoteEndPoint.ToString(), ref MachineIP);
        }

        //**********************************************************************
        // used for UDP1 and UDP2 - both also doing a reverse lookup

        Thread TH = null;
        /// <summary>
        /// Kept from the incoming packet so the reply can copy its header and go back to the same
        /// sender; Clear sets both to null.
        /// </summary>
        EndPoint RemoteEndPoint = null;
        byte[] RequestBytes = null;

        /// <summary>
        /// Entry for a raw UDP request: names ending in .ip6.arpa are only logged, in-addr.arpa
        /// names go to LookupReverse and anything else to Lookup, each on its own worker thread.
        /// </summary>
        public Session(EndPoint remoteEndPoint, byte[] requestBytes, string host)
        {
            HostRequested = host;
            RequestBytes = requestBytes;
            RemoteEndPoint = remoteEndPoint;
            // MachineIP is filled through the ref argument, so it is set before the process-name
            // check and before the lookups read it.
            MachineName = Service.GetMachineName(RemoteEndPoint.ToString(), ref MachineIP);

            // only remote machines get their machine name as process name
            if (!(RemoteEndPoint.ToString().StartsWith("127.0.0.1") || RemoteEndPoint.ToString().StartsWith(Helper.MyIP4)))
                ProcessName = MachineName;

            IPAddress[] IPs = { System.Net.IPAddress.Parse(Service.ServerIP) };

            // Reset before either thread starts, so Abort does nothing for the IPv6 and malformed
            // cases that return early.
            TH = null;  // only used as a flag to Abort

            if (HostRequested.ToLower().EndsWith(".ip6.arpa"))
            {
                // No reply is sent and no worker thread starts for this request.
                Service.LogMessage(RemoteEndPoint, "IPv6 Address " + HostRequested, SessionState.Error, "This server does not do IPv6");
                return;
            }

            if (HostRequested.ToLower().IndexOf("in-addr.arpa") > -1)
            {
                // Example: 5.1.168.192.in-addr.arpa splits into 5, 1, 168, 192, in-addr and arpa,
                // six labels; the first four reversed give IPRequested 192.168.1.5.
                string[] Labels = HostRequested.Split('.');

                // Fewer than six labels cannot hold four octets plus the two suffix labels, and
                // the indexing below would fail.
                if (Labels.Length < 6)
                {
                    Service.LogMessage(RemoteEndPoint, "Malformed reverse lookup " + HostRequested, SessionState.Error, "Reverse lookup name has too few labels");
                    return;
                }

                IPRequested = Labels[3] + "." + Labels[2] + "." + Labels[1] + "." + Labels[0];
                // Abort is handed over as the thread's abort callback; TH keeps the returned
                // thread so Abort can stop it.
                TH = Common.ThreadManager.GetThread(LookupReverse, new ThreadStart(Abort), ThreadPriority.BelowNormal, 30, true, "LookupReverse");  // has to come back to the same UDP-2 thread
            }
            else
                TH = Common.ThreadManager.GetThread(Lookup, new ThreadStart(Abort), ThreadPriority.BelowNormal, 30, true, "Lookup");   // has to come back to the same UDP-1 thread
        }

        /// <summary>
        /// Stops the worker thread once and forgets it; a second call, or a call when no thread was
        /// started, returns at once.
        /// </summary>
        void Abort()
        {
            if (TH == null)
                return;

            TH.Abort();
            TH = null;
        }

        /// <summary>
        /// Sends a prebuilt PTR reply, replacing it when blocking applies. An Allow rule or a
        /// Filter_Allow time action sends Data unchanged. Otherwise a Block rule, then a blocking
        /// time schedule, each produce a fake PTR name carrying the address, and an UnKnown host
        /// gets an empty reply; the code-blocking check runs last unless a block was already
        /// chosen.
        /// </summary>
        void SendLookupReverseReply(byte[] Data, string Information)
        {
            // allow local machine to work
            if ((Rule != Rules.Allow) && (TimeAction != ScheduleActions.Filter_Allow))
            {
                string NotSafe = "." + IPRequested.Replace(".", "_") + ".com";

                // should be set by tracking-protection but not exceptions
                if (Rule == Rules.Block)
                {
                    ToolTips = "Reverse lookup " + ToolTips;
                    State = SessionState.R_Block;
                    Blocked = true;
                    Data = DNSHelper.MakeFakePtr(IPRequested, RequestBytes, "Blocked-By-Word" + NotSafe);
                }
                else if (Service.UseTimeSchedules && (TimeAction == ScheduleActions.Block))
                {
                    ToolTips = "Reverse lookup " + ToolTips;
                    State = SessionState.R_BlockTime;
                    Blocked = true;
                    Data = DNSHelper.MakeFakePtr(IPRequested, RequestBytes, "Blocked-By-Time" + NotSafe);
                }
                else if (HostResponse == "UnKnown")
                {
                    ToolTips = "Reverse lookup " + ToolTips + " Empty reply sent";
                    Data = new byte[0];
                }

                // Can also replace the empty reply chosen by the branch above.
                if (!Blocked && Service.IsCodeBlockingLookup(this))
                {
                    Data = DNSHelper.MakeFakePtr(IPRequested, RequestBytes, "Blocked-By-DNS" + NotSafe);
                    ToolTips = "Reverse lookup " + ToolTips;
                }
            }
            

            // Recorded before sending, with the state and tooltip set so far.
            Service.AddSession(this);
            Service.IP4TrySendAndReset(Data, RemoteEndPoint, Information);
        }

        /// <summary>
        /// Adapters that unpack a cached lookup, using its first IP, or an upstream result and pass
        /// host and IP on.
        /// </summary>
        void SendMakeLookupReply(Service.Lookup L, bool NoRedirect)
        {
            SendMakeLookupReply(L.Host, L.IP1, NoRedirect);
        }


        void SendMakeLookupReply(Common.DNSLookup DL, bool NoRedirect)
        {
            SendMakeLookupReply(DL.Host, DL.IP, NoRedirect);
        }



        // TPL redirects are DONE as a blocks -80 Oct 21 Unbound uses Block-IP general - make sure general is not used 
        void SendMakeLookupReply(string Host, string IP, bool NoRedirect)
        {
            // Builds and sends the A reply for Host. The IP passed in is the default answer. A
            // first chain of branches sets rule, time action and whois mode, redirecting
            // everything when redirect-all or a proxy redirect applies. A second section, skipped
            // for errors, allowed rules, Filter_Allow and NoRedirect, swaps in the block IP or a
            // redirect address; the first matching branch in each chain wins.
            bool DoNotRedirect;
            bool AllwaysAllow = false;
            bool RedirectProxy;

            // An empty IP means no answer: an empty reply is sent before the session is recorded
            // and none of the rule checks run.
            if (IP.Length == 0)
            {
                Service.IP4TrySendAndReset(new byte[0], RemoteEndPoint, Host);
                Service.AddSession(this);
                return;
            }

            DoNotRedirect = false;
            AllwaysAllow = Helper.AllwaysAllowHosts(Host);

            // Recomputed here from the endpoint text, replacing the value the session was built
            // with.
            TimeAction = TimeSchedules.GetTimeAction(RemoteEndPoint.ToString(), MachineName, Service.UseTimeSchedules, ref Flags);

            // In filter-off or schedule-filter modes GetTPLRule is told not to redirect.
            if ((TimeAction == ScheduleActions.Filter_Off) || (TimeAction == ScheduleActions.ScheduleFilter))
                DoNotRedirect = true;

            // tracking-protection
            Rule = DNSHelper.GetTPLRule(HostRequested, IPResponse, MachineName, ref ToolTips, DoNotRedirect);  // if we  are not in filter-mode then apply the global
            RedirectProxy = TrackProtectionList.IsRedirecProxy(HostRequested, IPResponse, MachineName, ref ToolTips);


            #region ////********** RedirectToMyPublicIP ****************************               
            bool RedirectToPublicIP = Service.RedirectToMyPublicIP;

            // An Allow rule or an always-allowed host turns off the public-IP redirect.
            if (Rule == Rules.Allow)          // TPL-List override
                RedirectToPublicIP = false;

            if (AllwaysAllow)
                RedirectToPublicIP = false;

            if (!RedirectToPublicIP && (Service.ProxyIP1.Length > 5) || (Service.ProxyIP2.Length > 5))  // if one of them is in use
                RedirectToPublicIP = true;

            // Redirect-all or a proxy redirect sends the public IP when RedirectToMyPublicIP is
            // set, else the proxy chosen for MachineIP, unless the host is always allowed.
            if (((Service.RedirectAllUDP) || (RedirectProxy)) && (RedirectToPublicIP != false) && !AllwaysAllow)
            {
                State = SessionState.Redirect;

                if (Service.RedirectToMyPublicIP)
                    IP = Helper.MyPublicIP;
                else
                    IP = Helper.RedirectToProxy(MachineIP);

                if (RedirectProxy)
                    ToolTips = "Auto UDP tracking-protection redirect to " + IP;
                else
                    ToolTips = "Auto UDP redirect all to " + IP;

                ForeColour = "brown";
            }
            else if (Service.IsAllowFor20Seconds())
            {
                // Filter_Allow here makes the block section below skip this request.
                Rule = Rules.Allow_All;
                TimeAction = ScheduleActions.Filter_Allow;  // 22-2-12
                ToolTips = "Allow All 20 Seconds";
                ForeColour = "Green";
            }
            else if (AllwaysAllow)
            {
                // Filter_Allow keeps the block section from running, and Bad or Chip modes become
                // WhiteList so whois blocking cannot apply.
                TimeAction = ScheduleActions.Filter_Allow;  // 1 : will not be redirected
                Rule = Rules.Allow;

                if ((Mode == Common.WhoisModes.Bad) || (Mode == Common.WhoisModes.Chip))
                    Mode = Common.WhoisModes.WhiteList;

                DoNotRedirect = false;
            }


            else if (Service.UseTimeSchedules && (TimeAction == ScheduleActions.Block))
            {
                // The empty tooltip lets the block section write its own text; with a schedule
                // block the time-block branch there is taken, giving state BlockTime and the
                // tooltip Block time and sent to plus the block IP.
                Rule = Rules.Block;
                ToolTips = "";
            }
            else if (Service.UseTimeSchedules && (TimeAction == ScheduleActions.Undecided))
            {
                // A client with no schedule is treated as blocked; Blocked is set now, so the
                // later code-blocking check is skipped, and the block section sends the block IP
                // keeping this tooltip.
                TimeAction = ScheduleActions.Block;
                ToolTips = "We don't have a time schedule for " + RemoteEndPoint.ToString();
                Blocked = true;
            }
            else if (TimeAction == ScheduleActions.Filter_Allow)
            {
                // Rule Off together with Filter_Allow means the block section is skipped.
                Rule = Rules.Off;

                if ((Mode == Common.WhoisModes.Bad) || (Mode == Common.WhoisModes.Chip))
                    Mode = Common.WhoisModes.WhiteList;
            }
            else if (Rule == Rules.Allow)
            {
                // An Allow rule already skips the block section; the time action is changed so the
                // client is not scheduled.
                TimeAction = ScheduleActions.ReadyForPCScheduling;   // means it wont be Scheduled

                if ((Mode == Common.WhoisModes.Bad) || (Mode == Common.WhoisModes.Chip))
                    Mode = Common.WhoisModes.WhiteList;
            }

            #endregion

            //*******************************************************
            // remeber Block For TimeScheduled
            //*************************************************
            if ((State != SessionState.Error) && (Rule != Rules.Allow) && (TimeAction != ScheduleActions.Filter_Allow) && (!NoRedirect))  // incase we have no ip address
            {
                // modified 05-02-12 so whois red-rect take priority over schedule   
                if (Service.UseWhois && (Mode == Common.WhoisModes.Bad))
                {
                    // This section runs only when the state is not Error, the rule is not Allow,
                    // the time action is not Filter_Allow and NoRedirect is false; whois Bad mode
                    // is checked first so it wins over a schedule block. Lookup's
                    // repeated-bad-name path passes NoRedirect as true because it already supplies
                    // the block IP.
                    IP = Service.RedirectBlockIP;
                    State = SessionState.Block_Whois;   // used on 06-10-12

                    if (ToolTips.Length == 0)
                        ToolTips = "Block time and sent to " + IP;

                    Blocked = true;
                }
                else if (Service.UseTimeSchedules && (TimeAction == ScheduleActions.Block))
                {
                    IP = Service.RedirectBlockIP;
                    State = SessionState.BlockTime;

                    if (ToolTips.Length == 0)
                        ToolTips = "Block time and sent to " + IP;

                    Blocked = true;

                }
                else if (Rule == Rules.Block)
                {
                    // Tooltip text from GetTPLRule is kept and the destination appended.
                    IP = Service.RedirectBlockIP;
                    State = SessionState.Block;     // this is for Black-lists and white-lists (found a redirect)

                    if (TimeAction == ScheduleActions.ScheduleFilter)
                        ToolTips += " Scheduled TPL sent to " + IP;
                    else
                        ToolTips += " sent to " + IP;

                    Blocked = true;

                }
                else if (Service.UseTimeSchedules && RedirectToPublicIP != false && ((TimeAction == ScheduleActions.Redirect) || (TimeAction == ScheduleActions.ScheduleFilter)))
                {
                    // A schedule redirect applies only when public-IP redirecting survived the
                    // checks above.
                    State = SessionState.RedirectTime;

                    if (Service.RedirectToMyPublicIP)
                        IP = Helper.MyPublicIP;
                    else
                        IP = Helper.RedirectToProxy(MachineIP);

                    ToolTips = "Time UDP redirect to " + IP;
                    ForeColour = "brown";
                }
                

                if (!Blocked && Service.IsCodeBlockingLookup(this))
                {
                    // Last check, only when nothing above set Blocked; it changes the IP but not
                    // the state or tooltip.
                    IP = Service.RedirectBlockIP;
                }

            }

            // Recorded before the reply is built, so ToolTips written by callers after this call
            // still land on the same object.
            Service.AddSession(this);

            byte[] Response = null;

            // Header from the request bytes, question section from Host, then an answer carrying
            // IP; Host, not HostRequested, goes into the question.
            MemoryStream MS = DNSHelper.MakeHead(RequestBytes);   //--- 1 -- 14 
            byte[] Question = DNSHelper.GetQuestion(Host);      //--- 15 -- 24

            MS.Write(Question, 0, Question.Length);
            Response = DNSHelper.AppendFooter(MS, IP);

            Service.IP4TrySendAndReset(Response, RemoteEndPoint, Host);
        }


        #region *************** Lookup Reverse ***************

        /// <summary>
        /// Resolves a name through the operating system resolver and returns its first IPv4
        /// address, also storing the reverse pair in the cache with the local DNS suffix. No IPv4
        /// address or any exception gives an empty string, which callers treat as a miss.
        /// </summary>
        string GetLocalIP(string Host)
        {
            try
            {
                IPHostEntry remoteHost = Dns.GetHostEntry(Host);

                // take the first ipv4 
                foreach (IPAddress IP in remoteHost.AddressList)
                {
                    if (IP.AddressFamily == AddressFamily.InterNetwork)
                    {
                        Service.AddCacheLookupRerverse(IP.ToString(), Host, Helper.DnsSuffix, 0, Common.WhoisModes.Private, "", true, false, DoneWork);
                        return IP.ToString();
                    }

                }


            }

            catch { }

            return "";

        }

        /// <summary>
        /// Callback given to the cache and whois helpers; only the names ReverseLookup and Whois
        /// are stored, others are ignored.
        /// </summary>
        public void DoneWork(string Name, string Value)
        {
            if (Name == "ReverseLookup")
                ReverseLookup = Value;
            else if (Name == "Whois")
                Whois = Value;
        }

        // thread - no wait
        // ask PC2 then add to PC1
        void Lookup()
        {
            // Worker for forward lookups; tries each local source in order and returns after the
            // first that answers, falling back to DoLookup. Each early path sends its reply and
            // then calls Clear.
            if (!Service.Running)
                return;


            Service.LastLookup = HostRequested;

            ShortHostName = HostRequested;
            bool IsLocal = false;
            int BadCount = 0;
            // When the request ends with the local suffix it is marked local and ShortHostName
            // drops the suffix; an empty suffix turns this off.
            string ChopMyDomian = Helper.DnsSuffix.ToLower();

            if (ChopMyDomian.Length > 0 && HostRequested.ToLower().EndsWith("." + ChopMyDomian))
            {
                IsLocal = true;
                ShortHostName = Extentions.ChopOffAfter(HostRequested, "." + ChopMyDomian);
            }




            // Sent through SendMakeLookupReply with an empty IP, so the client gets an empty
            // reply; the tooltip is written after the session was already recorded.
            if (ShortHostName.ToLower() == "unknown")
            {
                State = SessionState.Error;
                SendMakeLookupReply(HostRequested, "", false);

                if (ToolTips.Length == 0)
                    ToolTips = "Dns cannot find unknown";

                Clear();
                return;
            }




            if (ShortHostName.ToLower() == System.Environment.MachineName.ToLower() || ShortHostName.ToLower().StartsWith(System.Environment.MachineName.ToLower() + "."))  // machinename
            {
                string ip = "127.0.0.1";

                if (MachineIP == "127.0.0.1")
                    ip = Helper.MyIP4;
                else
                {
                    string Subnet = Helper.ThreeDigitIPAddress(MachineIP);
                    string[] MyIPs = Helper.AllMyIps.Split(',');
                    foreach (string MyIP in MyIPs)
                        if (MyIP.StartsWith(Subnet))
                        {
                            ip = MyIP;
                            break;
                        }
                }


                IPResponse = ip;
                State = SessionState.Done;
                SendMakeLookupReply(HostRequested, ip, false);
                Clear();
                return;
            }


            // The port is cut from the endpoint text and the proxy chosen for that client address
            // is returned.
            if (ShortHostName.ToLower().StartsWith("myproxy."))  
            {
                string Machine1 = Extentions.ChopOffAfter(RemoteEndPoint.ToString(), ":");
                IPResponse = Helper.RedirectToProxy(Machine1);
                State = SessionState.Done;
                SendMakeLookupReply(HostRequested, IPResponse, false);
                Clear();
                return;
            }



            if (ShortHostName.ToLower().StartsWith("blocked-by-"))  // machine name
            {
                bool DoNotRedirect = false;

                string IP2 = Extentions.ChopOffAfter(Extentions.ChopOffBefore(ShortHostName, "."), ".").Replace("_", ".");    // reverse ip address


                // already blocked so this is used when user maintainces a allow or a blokc list with TPL
                Service.Lookup TheLookup = Service.GetCacheLookupRerverse(IP2);
                // DO the TPL checks without a reply being sent
                byte[] Data;

                MemoryStream MS = DNSHelper.MakeHead(RequestBytes);   //--- 1 -- 14 
                byte[] Question = DNSHelper.GetQuestion(HostRequested);      //--- 15 -- 24

                MS.Write(Question, 0, Question.Length);

                //*****************************************
                // just for TPL but not scheduled
                //**************************************
                TimeAction = TimeSchedules.GetTimeAction(RemoteEndPoint.ToString(), MachineName, Service.UseTimeSchedules, ref Flags);

                if ((TimeAction == ScheduleActions.Filter_Off) || (TimeAction == ScheduleActions.ScheduleFilter))
                    DoNotRedirect = true;

                // The rule only feeds Rule and the tooltip; the reply below always carries
                // RedirectBlockIP.
                Rule = DNSHelper.GetTPLRule(TheLookup.Host, IP2, MachineName, ref ToolTips, DoNotRedirect);   // InternetWebTimeScheduler did not redirect so we need to 
               
                

                Data = DNSHelper.AppendFooter(MS, Service.RedirectBlockIP);

                Service.IP4TrySendAndReset(Data, RemoteEndPoint, TheLookup.Host);

                HostResponse = TheLookup.Host;
                IPRequested = IP2;
                State = SessionState.Block;
                ToolTips += " after first doing a reverse-lookup";
                Service.AddSession(this);
                Clear();
                return;
            }

            // A name IsBadItem reports at limit 5 gets the block IP rather than an error. With
            // AutoHide, BadCount above 6 hides the record, otherwise the name is added to the bad
            // list again; NoRedirect is true so SendMakeLookupReply's block section leaves the IP
            // alone.
            if (Service.IsBadItem(ShortHostName, 5, ref BadCount))
            {
                State = SessionState.Error;
                ToolTips = "keep getting bad lookup so sent a fake IP";
                IPResponse = Service.RedirectBlockIP;



                // 85  - dont keep showing bad name, it has gone 

                if (Service.AutoHide)
                {
                    if (BadCount > 6)
                        Visible = false;    // dont show us (kept trying when it is gone)
                    else
                        Service.AddBadItem(ShortHostName);
                }

                SendMakeLookupReply(HostRequested, Service.RedirectBlockIP, true);  // redirect to a valid IP

                Clear();
                return;
            }





            //---------------------
            // was ishpoil error
            string FIP = ForceIPAddress.GetIP(ShortHostName);


            // A forced address wins over the cache and upstream; whois data is fetched for it,
            // mode is set to Private, and the reply goes through the cached-lookup overload with
            // state Hit.
            if (FIP.Length > 0)
            {
                State = SessionState.Hit;
                Service.Lookup L = new Service.Lookup(FIP, "", ShortHostName, "Forced-IP", 0, Common.WhoisModes.Private, LookupTypes.None, "N/A");
                IPResponse = FIP;
                L.ReverseLookup = "Forced-IP";

                Common.WhoJsonItem WJ = Common.WhoisServer.GetWhois(FIP, ShortHostName, ref CountryCode, false);
                Whois = WJ.Whois;
                Mode = Common.WhoisModes.Private;
                ASN = WJ.ASN;
                CountryCode = WJ.Country;
                ReverseLookup = "Forced-IP";
                SendMakeLookupReply(L, false);
                Clear();
                return;
            }


            // Is it in out own cache ?
            Service.Lookup Cached = Service.GetCacheLookup(ShortHostName);
            // An empty IP1 means a cache miss.
            IPResponse = Cached.IP1;

            if (IPResponse.Length > 0)
            {
                State = SessionState.Hit;



                // These suffixes change only state and tooltip; the cached IP is still passed to
                // SendMakeLookupReply. Setting Blocked for .abc also skips the code-blocking check
                // there.
                if (ShortHostName.ToLower().EndsWith(".onion"))
                {
                    State = SessionState.Tor_Network;
                    ToolTips = "Tor onion site";
                }


                if (ShortHostName.ToLower().EndsWith(".abc"))
                {
                    ToolTips = "All '.abc' domains are blocked";
                    State = SessionState.Block;
                    Blocked = true;
                }

                // Cached fields are copied into the session before the reply, so the recorded
                // session carries them.
                Service.BindLookupToSession(this, Cached);
                SendMakeLookupReply(Cached, false);

                if (ToolTips.Length == 0)
                    ToolTips = "Dns HIT";

                Clear();
                return;
            }

            
            // 53 prevent Chrome fake lookups (what do they use them for ?)
            if (IsLocal && ShortHostName.Length == 10 && ShortHostName.IndexOf(".") == -1 && ShortHostName.ToLower() != "mypublicip")  // garbage returned by Chrome - it seems to send out 10 alphachar host when it risk being blocked
            {
                // Local ten-character names without a dot, other than mypublicip, get an empty
                // reply and the marker process name that Key uses to collapse such records.
                State = SessionState.Block;
                ToolTips = "Looks like a fake Chrome DNS Lookup";
                ProcessName = "Chrome?";
                SendMakeLookupReply(HostRequested, "", false);

                if (ToolTips.Length == 0)
                    ToolTips = "Dns cannot find unknown";

                Clear();
                return;
            }


            // bad item Error
            if (Service.IsBadItem(ShortHostName, 3, ref BadCount))
            {
                // At limit 3 an empty reply goes straight out through IP4TrySendAndReset,
                // bypassing SendMakeLookupReply and its rule checks.
                State = SessionState.Error;
                Service.IP4TrySendAndReset(new byte[0], RemoteEndPoint, "Error");

                Service.AddBadItem(ShortHostName);
                ProcessName = "UnKnown";

                Clear();
                return;
            }

            // check to see if this a a local host 
            if (!IsLocal && HostRequested.IndexOf(".") == -1)    // 90 - computer-name then longer host names (bad one have more than 3 dot ".")
            {
                // A single-label name without the local suffix is tried through the system
                // resolver; success removes it from the bad list and caches it as Local, failure
                // adds it.
                IPResponse = GetLocalIP(HostRequested);

                if (IPResponse.Length > 0)
                {
                    Service.RemoveBadItem(HostRequested);
                    State = SessionState.Done;
                    SendMakeLookupReply(HostRequested, IPResponse, false);
                    Service.AddCacheLookup(IPResponse, HostRequested, LookupTypes.Local, Helper.DnsSuffix, 0, Common.WhoisModes.Private, "", null, DoneWork);

                    if (ToolTips.Length == 0)
                        ToolTips = "Dns Local";

                    Clear();
                    return;
                }

                Service.AddBadItem(HostRequested);
            }



            // try short chopping off domian() for  www.xx.yy.?????
            if (IsLocal && Service.IsBadItem(ShortHostName, 0, ref BadCount)) // 90
            {
                // A suffixed name is retried in its short form through the system resolver when
                // IsBadItem at limit 0 reports it.
                IPResponse = GetLocalIP(ShortHostName);

                if (IPResponse.Length > 0)
                {
                    Service.RemoveBadItem(ShortHostName);
                    State = SessionState.Done;

                    SendMakeLookupReply(HostRequested, IPResponse, false);
                    Service.AddCacheLookup(IPResponse, ShortHostName, LookupTypes.Local, Helper.DnsSuffix, 0, Common.WhoisModes.Private, "", null, null);

                    if (ToolTips.Length == 0)
                        ToolTips = "Dns Local";

                    Clear();
                    return;
                }

                Service.AddBadItem(ShortHostName);
            }

            // Nothing local answered, so the upstream server is asked.
            DoLookup();

        }


        /// <summary>
        /// Static, so shared by every session and worker thread: the short name of the last
        /// upstream query and the error reply it produced.
        /// </summary>
        private static string LastHostRequested = "";
        private static byte[] LastBadReplyBytes = null;

        /// <summary>
        /// Queries the upstream server. A success is sent through SendMakeLookupReply and cached; a
        /// failure relays the upstream error reply if there is one, else an empty one, and marks
        /// the name bad.
        /// </summary>
        void DoLookup()
        {
            if (!Service.Running)
                return;

            if (LastHostRequested == ShortHostName)  // we can have the same host multible times (browser looking in badly formed html URLS)
            {
                // Repeats of the last name wait half a second. If the name is still bad, a copy of
                // the stored error reply is sent again with this request's ID in its first two
                // bytes, so other threads repeating the name never change the bytes being sent.
                Thread.Sleep(500);  // small delay  - this dose USER_STATE_BROWSE and many more

                int C = 0;
                byte[] BadReply = LastBadReplyBytes;
                if ((BadReply != null) && Service.IsBadItem(ShortHostName, 2, ref C))
                {
                    BadReply = (byte[])BadReply.Clone();
                    BadReply[0] = RequestBytes[0];
                    BadReply[1] = RequestBytes[1];

                    // lets not give huge amounts of suspecious bad ip and dns-lookups
                    Service.IP4TrySendAndReset(BadReply, RemoteEndPoint, "Error");
                    return;
                }

            }

            State = SessionState.Start;

            // Written before the query, so a concurrent repeat of the same name takes the delay
            // path above while this query is still running.
            LastHostRequested = ShortHostName;

            // Asks the configured upstream server and port for HostRequested, not the short name.
            Common.DNSLookup L = Common.DNSClient.DNSLookup(HostRequested, Service.ServerIP, Service.ServerPort, Service.LateDnsClientReply, 1, true);

            if (L.IP.Length > 0)   // did we get a reply
            {
                LastBadReplyBytes = null;
                IPResponse = L.IP;
                Service.LastLookup = HostRequested;

                State = SessionState.Done;

                // An answer matching the configured fake-reply address is replaced by the block IP
                // in both the session and L, so the reply and the cache entry carry the block IP.
                if ((Service.BullShitReplyIP.Length > 0) && IPResponse == Service.BullShitReplyIP)
                {
                    State = SessionState.FakeDNSReply;
                    ToolTips = "Fake DNS reply";
                    IPResponse = Service.RedirectBlockIP;
                    L.IP = IPResponse;
                    L.Reply = null;
                }

                string MyHost = HostRequested;
                string ChopMyDomian = Helper.DnsSuffix.ToLower();
                if (ChopMyDomian.Length > 0 && HostRequested.ToLower().EndsWith("." + ChopMyDomian))
                    MyHost = Extentions.ChopOffAfter(HostRequested, "." + ChopMyDomian);

                // Whois runs before the reply so its data is bound into the session
                // SendMakeLookupReply records; the cache entry is written after the reply is sent.
                Common.WhoJsonItem WJ = Common.WhoisServer.GetWhois(IPResponse, HostRequested, ref CountryCode, false, DoneWork);
                Service.BindWhoisToSession(WJ, this);

                SendMakeLookupReply(L, false);
                Service.AddCacheLookup(L, LookupTypes.IP, Whois, ASN, Mode, CountryCode, DoneWork);


                if (ToolTips.Length == 0)
                    ToolTips = "Dns Missed";
            }
            else
            {
                State = SessionState.Error;
                ProcessName = "UnKnown";

                if (L.ErrorMessage.Length > 0)
                    ToolTips = L.ErrorMessage;

                if (L.Reply != null)   // not null in case of malformed host name (ICMP Destination Unreachable)
                {
                    // The first two bytes are the DNS transaction ID; copying the request's ID
                    // lets the relayed error match this query, and the bytes are kept for repeats.
                    L.Reply[0] = RequestBytes[0];
                    L.Reply[1] = RequestBytes[1];
                    LastBadReplyBytes = L.Reply;
                    // lets not give huge amounts of suspecious bad ip and dns-lookups

                    Service.IP4TrySendAndReset(L.Reply, RemoteEndPoint, "Error");
                }
                else
                {
                    LastBadReplyBytes = null;
                    Service.IP4TrySendAndReset(new byte[0], RemoteEndPoint, "Error");
                }

                // Marking the name bad lets the repeat path above resend the stored reply.
                Service.AddSession(this);
                Service.AddBadItem(ShortHostName);
            }

            Clear();
        }


        /// <summary>
        /// Worker for reverse lookups; like Lookup it tries local answers first: this machine's own
        /// addresses, the reverse cache, the bad list and local machine names, then
        /// DoLookupReverse.
        /// </summary>
        void LookupReverse()
        {
            int BadCount = 0;

            if (!Service.Running)
                return;

            bool DoNotRedirect;
            DoNotRedirect = false;

            // Own addresses get a PTR with this computer's name and are not recorded as sessions.
            if ((IPRequested == "127.0.0.1") || (IPRequested == Helper.MyIP4))
            {
                byte[] Data = DNSHelper.MakeFakePtr(IPRequested, RequestBytes, System.Environment.MachineName);
                Service.IP4TrySendAndReset(Data, RemoteEndPoint, System.Environment.MachineName.ToLower());
                return;
            }


            Service.LastLookup = IPRequested;

            // seee if we have found this recenlty in our cache :)
            Service.Lookup L = Service.GetCacheLookupRerverse(IPRequested);
            // An empty host means a cache miss.
            HostResponse = L.Host;

            if (L.Host.Length > 0)
            {
                TimeAction = TimeSchedules.GetTimeAction(RemoteEndPoint.ToString(), MachineName, Service.UseTimeSchedules, ref Flags);

                if ((TimeAction == ScheduleActions.Filter_Off) || (TimeAction == ScheduleActions.ScheduleFilter))
                    DoNotRedirect = true;
                
                // Rule and time action are set before SendLookupReverseReply, which reads them to
                // decide whether the cached PTR is replaced.
                Rule = DNSHelper.GetTPLRule(HostResponse, IPRequested, MachineName, ref ToolTips, DoNotRedirect);

                if (Rule == Rules.Allow)
                    TimeAction = ScheduleActions.ReadyForPCScheduling;

                byte[] Data = DNSHelper.MakeFakePtr(IPRequested, RequestBytes, HostResponse);

                State = SessionState.R_Hit;
                Whois = L.Whois;
                ASN = L.ASN;
                Mode = L.Mode;
                
                SendLookupReverseReply(Data, IPRequested);
                // ToolTips is written after Clear and after the session was recorded; the recorded
                // object is the same instance.
                Clear();

                if (ToolTips.Length == 0)
                    ToolTips = "Reverse Dns HIT";

                return;
            }


            // Whois is looked up before the bad-list check, so it runs even for addresses that end
            // up with a fake name.
            Common.WhoJsonItem WJ = Common.WhoisServer.GetWhois(IPRequested, HostResponse, ref CountryCode, false, DoneWork);
            Service.BindWhoisToSession(WJ, this);

            // bad item Error
            if (Service.IsBadItem(IPRequested, 5, ref BadCount))
            {
                // Addresses IsBadItem reports at limit 5 get a fake PTR name carrying the address,
                // with a separate prefix for the local subnet; with AutoHide, BadCount above 8
                // hides the record.
                string NotSafe = "." + IPRequested.Replace(".", "_") + ".com";

                if (Helper.IsMySubnet(IPRequested))
                    HostResponse = "Blocked-By-ReverseLocalBad" + NotSafe;
                else
                    HostResponse = "Blocked-By-ReverseBad" + NotSafe;

                byte[] Data = DNSHelper.MakeFakePtr(IPRequested, RequestBytes, HostResponse);
                State = SessionState.R_Error;
                ProcessName = "UnKnown";

                if (Service.AutoHide)
                {
                    if (BadCount > 8)
                        Visible = false;    // dont show us (kept trying when it is gone)
                    else
                        Service.AddBadItem(IPRequested);
                }

                SendLookupReverseReply(Data, IPRequested);
                Clear();

                if (ToolTips.Length == 0)
                    ToolTips = "Keep getting bad lookup so sent a fake domain-nane";

                return;
            }

            // this is same use of delay as in GetMachineName()
            if (Helper.IsMySubnet(IPRequested))
            {
                // For local-subnet addresses the machine-name lookup is tried; its ref result goes
                // to a throwaway local so MachineIP is untouched. A name answers as R_Hit; no name
                // adds the address to the bad list.
                string RequestedIP = "";
                string Machine = Service.GetMachineName(IPRequested, ref RequestedIP);

                if (Machine.Length > 0)
                {
                    CountryCode = "Local";  // just in case the whois was called
                    HostResponse = Machine;

                    TimeAction = TimeSchedules.GetTimeAction(RemoteEndPoint.ToString(), MachineName, Service.UseTimeSchedules, ref Flags);

                    if ((TimeAction == ScheduleActions.Filter_Off) || (TimeAction == ScheduleActions.ScheduleFilter))
                        DoNotRedirect = true;

                    Rule = DNSHelper.GetTPLRule(HostResponse, IPRequested, MachineName, ref ToolTips, DoNotRedirect);

                    if (Rule == Rules.Allow)
                        TimeAction = ScheduleActions.ReadyForPCScheduling;

                    byte[] Data = DNSHelper.MakeFakePtr(IPRequested, RequestBytes, HostResponse);
                    State = SessionState.R_Hit;

                    SendLookupReverseReply(Data, IPRequested);
                    Clear();

                    if (ToolTips.Length == 0)
                        ToolTips = "Reverse Dns Miss";

                    return;
                }

                Service.AddBadItem(IPRequested);
            }

            DoLookupReverse();
        }

        void DoLookupReverse()
        {
            // Upstream PTR query for IPRequested; a success passes the rule checks, is sent, then
            // cached with the whois data gathered earlier.
            if (!Service.Running)
                return;

            bool DoNotRedirect = false;

            Common.DNSLookup L = Common.DNSClient.DNSLookup(IPRequested, Service.ServerIP, Service.ServerPort, Service.LateDnsClientReply, 1, true);

            if (L.Host.Length > 0)
            {
                HostResponse = L.Host;
                byte[] Data = DNSHelper.MakeFakePtr(IPRequested, RequestBytes, HostResponse);

                TimeAction = TimeSchedules.GetTimeAction(RemoteEndPoint.ToString(), MachineName, Service.UseTimeSchedules, ref Flags);

                if ((TimeAction == ScheduleActions.Filter_Off) || (TimeAction == ScheduleActions.ScheduleFilter))
                    DoNotRedirect = true;

                Rule = DNSHelper.GetTPLRule(HostResponse, IPRequested, MachineName, ref ToolTips, DoNotRedirect);

                if (Rule == Rules.Allow)
                    TimeAction = ScheduleActions.ReadyForPCScheduling;

                State = SessionState.R_Done;
                SendLookupReverseReply(Data, IPRequested);
                
                Service.AddCacheLookupRerverse(IPRequested, HostResponse, Whois, ASN, Mode, CountryCode, true, false, DoneWork);

            }
            else
            {
                if (L.ErrorMessage.Length > 0)
                    ToolTips = L.ErrorMessage;

                State = SessionState.R_Error;
                // With HostResponse UnKnown, SendLookupReverseReply normally swaps the UnKnown PTR
                // for an empty reply: if nothing set them earlier, Rule None and TimeAction
                // Undecided are neither allowed, Block nor a schedule block, so the empty reply is
                // chosen unless code blocking applies.
                HostResponse = "UnKnown";
                ProcessName = "UnKnown";

                byte[] Data = DNSHelper.MakeFakePtr(IPRequested, RequestBytes, "UnKnown");
                SendLookupReverseReply(Data, IPRequested);
                // Marks the address bad so later requests can reach the bad-list branch in
                // LookupReverse.
                Service.AddBadItem(IPRequested);
            }

            // Only reached when no earlier step set a tooltip.
            if (ToolTips.Length == 0)
                ToolTips = "Reverse Dns Missed";

            Clear();
        }
        #endregion
    }
}
