using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Common;
using ProcEngine;

namespace DnsServer
{
    /// <summary>
    /// All state is static, so the process holds exactly one server, one cache and one set of
    /// listeners.
    /// </summary>
    public static class Service
    {
        /// <summary>
        /// Signature of BlockLookup subscribers; a true return makes IsCodeBlockingLookup mark the
        /// session blocked.
        /// </summary>
        public delegate bool DelBlockLookup(Session oSession);
        /// <summary>
        /// Callback shape for reporting finished background work as a name/value pair, such as
        /// ("ReverseLookup", name) or ("Whois", text) raised by Lookup.
        /// </summary>
        public delegate void DelDoneWork(string Name, string Value);
        /// <summary>
        /// Read only by IsCodeBlockingLookup; with several subscribers, the multicast call yields
        /// only the last handler's return value.
        /// </summary>
        public static event DelBlockLookup BlockLookup;

        public static string ProgramName
        {
            get
            {
                return "PC-Guard";
            }
        }

        /// <summary>
        /// Text placed at the top of the HTML page that ProcessTCPBlock sends back for a blocked
        /// web request.
        /// </summary>
        public static string BlockServerName
        {
            get
            {
                return "Spyware protected block Server";
            }
        }

        /// <summary>
        /// Reports an error once per distinct Message, so a repeat of the previous Message is
        /// dropped even when the exception differs. While Running, the error becomes a ServerError
        /// session in the log; otherwise a message box is shown.
        /// </summary>
        public static void ShowException(string Message, Exception Ex)
        {
            if (LastExceptionMessage != Message)
            {
                if (Running)
                {
                    LogMessage(null, "Error " + Message, SessionState.ServerError, Ex.Message, "0.0.0.0");
                }
                else
                {
                    ShowMessage("Error " + Message + Environment.NewLine + Ex.Message, "Server Error", MessageBoxIcon.Error);
                }
                LastExceptionMessage = Message;
            }
        }

        public static string GetMyIP()
        {
            return Helper.MyIP4;
        }

        /// <summary>
        /// Count of cached lookups; builds the cache first when it has not been loaded yet.
        /// </summary>
        public static int CatcheCount()
        {
            if (CacheLookup == null)
            {
                ReStartCache(false);
            }
            return CacheLookup.Count;
        }

        /// <summary>
        /// Finds the cache entry whose current or previous IP matches. If that search throws, a
        /// bare entry with an empty host is returned. With Force set and no stored reverse name, a
        /// blocking reverse query is sent upstream and its answer is stored on the returned entry,
        /// which is the cached object itself when one matched.
        /// </summary>
        public static Lookup GetReverseLookupByIP(string IP, bool Force)
        {
            Lookup lookup = new Lookup(IP, "");
            try
            {
                lookup = GetCacheLookupRerverse(IP);
            }
            catch
            {
                return lookup;
            }
            if ((lookup.ReverseLookup.Length == 0) && Force)
            {
                lookup.ReverseLookup = Lookup.GetReverseLookup(IP);
            }
            return lookup;
        }

        public static void ShowMessage(string Message, string Title, MessageBoxIcon Icon)
        {
            Helper.ShowMessage(Message, Title, Icon);
        }

        /// <summary>
        /// Queues a session for display unless AutoHide is on and the session is not Visible.
        /// Instead of adding a duplicate row, a session that matches an earlier pending one is
        /// merged into it by raising that row's Hits.
        /// </summary>
        public static void AddSession(Session oSession)
        {
            if (!AutoHide || oSession.Visible)
            {
                lock (Sessions)
                {
                    foreach (Session session in Sessions.Values)
                    {
                        bool Match = false;
                        // Forward match: both sessions got the same non-empty IP answer for the
                        // same requested host.
                        if (((session.IPResponse.Length > 0) && (session.IPResponse == oSession.IPResponse)) && (session.HostRequested == oSession.HostRequested))
                        {
                            Match = true;
                        }
                        // Reverse match: both sessions got the same non-empty host answer for the
                        // same requested IP.
                        if (((session.HostResponse.Length > 0) && (session.HostResponse == oSession.HostResponse)) && (session.IPRequested == oSession.IPRequested))
                        {
                            Match = true;
                        }
                        if (Match)
                        {
                            // A TCP hit on a name whose existing row is a Redirect upgrades that
                            // row to Bound and flags it as TCP, and no new row is added.
                            if ((oSession.TCPLookup && (session.State == SessionState.Redirect)) && (oSession.State == SessionState.Hit))
                            {
                                session.State = SessionState.Bound;
                                session.TCPLookup = true;
                                session.Hits++;
                                return;
                            }
                            // This check and the three after it treat these pairs as the same
                            // event: identical state, Done then Hit, R_Done then R_Hit, and Bound
                            // then Hit or Redirect.
                            if (session.State == oSession.State)
                            {
                                session.Hits++;
                                return;
                            }
                            if ((session.State == SessionState.Done) && (oSession.State == SessionState.Hit))
                            {
                                session.Hits++;
                                return;
                            }
                            if ((session.State == SessionState.R_Done) && (oSession.State == SessionState.R_Hit))
                            {
                                session.Hits++;
                                return;
                            }
                            if ((session.State == SessionState.Bound) && ((oSession.State == SessionState.Hit) || (oSession.State == SessionState.Redirect)))
                            {
                                session.Hits++;
                                return;
                            }
                            // Any other mismatch of states still counts a hit on the old row, but
                            // the loop goes on and the new session is added as well. Several
                            // matching rows can each gain a hit this way.
                            session.Hits++;
                        }
                    }
                    // Keys follow the count, so a fresh batch is keyed 0, 1, 2 and so on;
                    // GetNewSessions gives them lasting keys.
                    Sessions.Add(Sessions.Count, oSession);
                }
            }
        }

        /// <summary>
        /// Drains the pending sessions. Each one is cleared and re-keyed with the pre-incremented
        /// SesssionCount, so keys stay unique across batches: after earlier batches of 1 and 2
        /// sessions, the next key handed out is 4. Clear resets the counter to 0.
        /// </summary>
        public static Dictionary<int, Session> GetNewSessions()
        {
            Dictionary<int, Session> NewSessions = new Dictionary<int, Session>();
            lock (Sessions)
            {
                foreach (Session session in Sessions.Values)
                {
                    SesssionCount++;
                    session.Clear();
                    NewSessions.Add(SesssionCount, session);
                }
                // The swap happens inside the lock, so no session added by another thread is lost.
                Sessions = new Dictionary<int, Session>();
            }
            return NewSessions;
        }

        /// <summary>
        /// Writes MachineNames, then every cache entry not marked Deleted, to XML and returns the
        /// table it wrote. Deleted entries stay in memory until the next ReStartCache, which reads
        /// only this file.
        /// </summary>
        public static DataTable SaveDNSTable(bool ShowMessage)
        {
            SaveDic(MachineNames, Helper.RootPath + "MachineNames.xml");
            DataTable table = new DataTable("Data");
            table.Columns.Add(new DataColumn("IP1", typeof(string)));
            table.Columns.Add(new DataColumn("IP2", typeof(string)));
            table.Columns.Add(new DataColumn("HOST", typeof(string)));
            table.Columns.Add(new DataColumn("ReverseLookup", typeof(string)));
            table.Columns.Add(new DataColumn("Whois", typeof(string)));
            table.Columns.Add(new DataColumn("LastUpdated", typeof(DateTime)));
            table.Columns.Add(new DataColumn("LastUsed", typeof(DateTime)));
            table.Columns.Add(new DataColumn("DateAdded", typeof(DateTime)));
            table.Columns.Add(new DataColumn("Hits", typeof(int)));
            table.Columns.Add(new DataColumn("LookupType", typeof(int)));
            table.Columns.Add(new DataColumn("CC", typeof(string)));
            table.Columns.Add(new DataColumn("ASN", typeof(int)));
            table.Columns.Add(new DataColumn("Mode", typeof(int)));
            lock (CacheLookup)
            {
                foreach (Lookup lookup in CacheLookup.Values)
                {
                    DataRow row = lookup.GetRowData(table.NewRow());
                    // A row is built for every entry, but only rows of entries that are not
                    // deleted are added to the table.
                    if (!lookup.Deleted)
                    {
                        table.Rows.Add(row);
                    }
                }
            }
            // WriteSchema stores the column definitions with the data, so LoadDNSLookups can call
            // ReadXml on a table that has no columns yet.
            table.WriteXml(Helper.RootPath + "CacheLookup.xml", XmlWriteMode.WriteSchema);
            if (ShowMessage)
            {
                LogMessage(null, "Cache Saved", SessionState.ServerMsg, "", "0.0.0.0");
            }
            return table;
        }

        /// <summary>
        /// Writes a string dictionary as Name/Value rows in the layout LoadDic reads; the copy into
        /// the table happens under the dictionary's lock.
        /// </summary>
        private static void SaveDic(Dictionary<string, string> Dic, string FileName)
        {
            DataTable table = new DataTable("Data");
            table.Columns.Add(new DataColumn("Name", typeof(string)));
            table.Columns.Add(new DataColumn("Value", typeof(string)));
            lock (Dic)
            {
                foreach (string Name in Dic.Keys)
                {
                    DataRow row = table.NewRow();
                    row["Name"] = Name;
                    row["Value"] = Dic[Name];
                    table.Rows.Add(row);
                }
            }
            table.WriteXml(FileName, XmlWriteMode.WriteSchema);
        }

        public static string MyPublicIP
        {
            get
            {
                return Helper.MyPublicIP;
            }
        }

        public static string MyIP4
        {
            get
            {
                return Helper.MyIP4;
            }
        }

        /// <summary>
        /// Handler that SafeGetIP and SafeGetHost pass to DNSClient for answers that arrive after
        /// the caller stopped waiting. It clears the failure counts for the host and the IP, drops
        /// any cached entry for Host, logs a Late session and caches the answer again.
        /// </summary>
        public static void LateDnsClientReply(string IP, string Host, byte[] Reply, bool ReverseLookup)
        {
            RemoveBadItem(Host);
            RemoveBadItem(IP);
            lock (CacheLookup)
            {
                if (CacheLookup.ContainsKey(Host))
                {
                    try
                    {
                        CacheLookup.Remove(Host);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            string LastWhoisMessage = "";
            // Default item used when UseWhois is off, so BindWhoisToSession and AddCacheLookup
            // still receive values.
            WhoJsonItem W = new WhoJsonItem(IP, Host, "", 0, "", null, false);
            Session S = new Session(null, Host, IP, IP, Host, SessionState.Late, "", "0.0.0.0", true, 0);
            if (ReverseLookup)
            {
                S.State = SessionState.R_Done;
            }
            if (UseWhois)
            {
                // The session's DoneWork is handed to the whois lookup as its progress callback.
                W = WhoisServer.GetWhois(IP, Host, ref LastWhoisMessage, true, S.DoneWork);
            }
            BindWhoisToSession(W, S);
            S.ForeColour = "purple";
            S.TCPLookup = false;
            S.ToolTips = "Late Reply";
            S.Rule = Rules.Off;
            AddSession(S);
            // The entry for Host was removed above, so this normally inserts a fresh entry. For
            // LookupTypes.IP it may instead retype an entry found by this IP and return early.
            AddCacheLookup(IP, Host, LookupTypes.IP, W.Whois, W.ASN, W.Mode, LastWhoisMessage, Reply, null);
        }

        public static void BindWhoisToSession(WhoJsonItem W, Session S)
        {
            S.CountryCode = W.Country;
            S.ASN = W.ASN;
            S.Whois = W.Whois;
            S.Mode = W.Mode;
        }

        public static void BindWhoisToLookup(WhoJsonItem W, Lookup L)
        {
            L.CountryCode = W.Country;
            L.ASN = W.ASN;
            L.Whois = W.Whois;
            L.Mode = W.Mode;
        }

        /// <summary>
        /// Copies cached whois details and the reverse name from a Lookup onto a Session.
        /// </summary>
        public static void BindLookupToSession(Session S, Lookup L)
        {
            S.Whois = L.Whois;
            S.CountryCode = L.CountryCode;
            S.ASN = L.ASN;
            S.Mode = L.Mode;
            S.ReverseLookup = L.ReverseLookup;
        }

        /// <summary>
        /// Rebuilds CacheLookup and MachineNames from scratch. Local entries are seeded first, then
        /// the saved cache file is merged in, then machine names are taken from the time schedules
        /// and finally from the saved names file. The schedule name wins for an IP that appears in
        /// both sources.
        /// </summary>
        public static void ReStartCache(bool LogMessage)
        {
            // A second caller during a rebuild waits for it to finish, so it never goes on with a
            // cache that is not built yet.
            if (CacheIsStarting)
            {
                lock (CacheStartLock) { }
            }
            else
            {
                lock (CacheStartLock)
                {
                    CacheIsStarting = true;
                    try
                    {
                        CountryCodes.MyIP = Helper.MyIP4;
                        Helper.MyPublicIP = LoadSetting("MyPublicIPAddress", "4.3.2.1");
                        // Keys ignore letter case, so "Example.com" and "example.com" share one
                        // entry.
                        CacheLookup = new Dictionary<string, Lookup>(StringComparer.OrdinalIgnoreCase);
                        if ((Helper.DhcpServerIP.Length > 0) && (Helper.DnsSuffix.Length > 0))
                        {
                            // The DHCP server is filed under the DNS suffix as its host name, but
                            // only when both values are known.
                            AddCacheLookup(Helper.DhcpServerIP, Helper.DnsSuffix, LookupTypes.Local, Helper.DnsSuffix, 0, WhoisModes.NA, "", null, null);
                        }
                        if (RedirectBlockIP.Length > 0)
                        {
                            AddCacheLookup(RedirectBlockIP, "Blocker", LookupTypes.Local, Helper.DnsSuffix, 0, WhoisModes.NA, "", null, null);
                        }
                        // The "mypublicip" alias starts with the configured public address;
                        // GetCacheLookup updates it when a fresh address is learned.
                        AddCacheLookup(Helper.MyPublicIP, "mypublicip", LookupTypes.Local, Helper.DnsSuffix, 0, WhoisModes.NA, "", null, null);
                        AddCacheLookup("127.0.0.1", "localhost", LookupTypes.Local, Helper.DnsSuffix, 0, WhoisModes.NA, "", null, null);
                        // The machine's own name maps to its IPv4 address. The fully qualified
                        // name is added as a separate key when a real suffix is known.
                        AddCacheLookup(Helper.MyIP4, Environment.MachineName.ToLower(), LookupTypes.Local, Helper.DnsSuffix, 0, WhoisModes.NA, "", null, null);
                        if ((Helper.DnsSuffix.Length > 0) && (Helper.DnsSuffix.ToLower() != "unknown"))
                        {
                            AddCacheLookup(Helper.MyIP4, Environment.MachineName.ToLower() + "." + Helper.DnsSuffix.ToLower(), LookupTypes.Local, Helper.DnsSuffix, 0, WhoisModes.NA, "", null, null);
                        }
                        // Runs after the seeds, and LoadDNSLookups skips hosts already present, so
                        // a seeded local entry wins over a saved row for the same host.
                        LoadDNSLookups();
                        // Saved names are merged last and only fill IPs the schedules did not
                        // supply. Names equal to "unknown" or starting with "unknown." are
                        // skipped.
                        Dictionary<string, string> SavedNames = LoadDic(Helper.RootPath + "MachineNames.xml");
                        MachineNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        Dictionary<string, string> machineIPs = TimeSchedules.GetMachineIPs();
                        DNSHelper.LoadHostFileData(true);
                        foreach (string IP in machineIPs.Keys)
                        {
                            if (!MachineNames.ContainsKey(IP))
                            {
                                MachineNames.Add(IP, machineIPs[IP]);
                            }
                            else
                            {
                                MachineNames[IP] = machineIPs[IP];
                            }
                        }
                        // When the file is absent or cannot be read, NoCacheList keeps its
                        // previous value. The text is lower-cased to match GetCacheLookup, which
                        // looks for "host," inside it.
                        if (File.Exists(Helper.RootPath + "NoCache.txt"))
                        {
                            try
                            {
                                NoCacheList = File.ReadAllText(Helper.RootPath + "NoCache.txt").ToLower();
                            }
                            catch (Exception)
                            {
                            }
                        }
                        foreach (string IP in SavedNames.Keys)
                        {
                            string Name = SavedNames[IP];
                            if ((Name.ToLower() != "unknown") && !Name.ToLower().StartsWith("unknown."))
                            {
                                if (!MachineNames.ContainsKey(IP))
                                {
                                    MachineNames.Add(IP, Name);
                                }
                            }
                        }
                        if (LogMessage)
                        {
                            Service.LogMessage(null, "Cache Loaded " + CacheLookup.Count + " lookup's", SessionState.ServerMsg, "", "0.0.0.0");
                        }
                    }
                    finally
                    {
                        // The flag is cleared even if a step above throws.
                        CacheIsStarting = false;
                    }
                }
            }
        }

        /// <summary>
        /// Sets Mode on every cached entry whose whois text matches Whois, ignoring case, then
        /// saves the cache. Returns how many entries changed: three entries sharing that whois text
        /// return 3.
        /// </summary>
        public static int UpdateLookupModes(string Whois, WhoisModes Mode)
        {
            int Count = 0;
            lock (CacheLookup)
            {
                foreach (Lookup lookup in CacheLookup.Values)
                {
                    if (lookup.Whois.ToLower() == Whois.ToLower())
                    {
                        lookup.Mode = Mode;
                        Count++;
                    }
                }
            }
            SaveDNSTable(false);
            return Count;
        }

        /// <summary>
        /// Merges saved cache rows into CacheLookup, keeping any entry already present for the same
        /// host.
        /// </summary>
        private static void LoadDNSLookups()
        {
            string fileName = Helper.RootPath + "CacheLookup.xml";
            DataTable dataTable = new DataTable("Data");
            if (File.Exists(fileName))
            {
                dataTable.ReadXml(fileName);
            }
            else
            {
                // With no file yet, the current seeded cache is written out and that table is read
                // back, which adds nothing because every host is already present.
                dataTable = SaveDNSTable(false);
            }
            lock (CacheLookup)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    // The DataRow constructor parses dates, numbers and enum values, so a row it
                    // cannot parse throws out of ReStartCache; ReStartCache still clears its
                    // starting flag.
                    Lookup lookup = new Lookup(row);
                    if (!CacheLookup.ContainsKey(lookup.Host))
                    {
                        CacheLookup.Add(lookup.Host, lookup);
                    }
                }
            }
        }

        /// <summary>
        /// Reads a Name/Value XML file into a dictionary that ignores case. An absent file gives an
        /// empty dictionary.
        /// </summary>
        internal static Dictionary<string, string> LoadDic(string FileName)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            DataTable dataTable = new DataTable("Data");
            dataTable.Columns.Add(new DataColumn("Name", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Value", typeof(string)));
            // The columns are defined before the file check so that ReadXml fills the known Name
            // and Value columns.
            if (!File.Exists(FileName))
            {
                return dictionary;
            }
            dataTable.ReadXml(FileName);
            foreach (DataRow row in dataTable.Rows)
            {
                string Name = row["Name"].ToString();
                string Value = row["Value"].ToString();
                // Add throws if the file repeats a name, with case ignored, and the whole load
                // fails.
                dictionary.Add(Name, Value);
            }
            return dictionary;
        }

        public static string LoadSetting(string Name, string Default)
        {
            return Helper.LoadSetting(Name, Default);
        }

        /// <summary>
        /// Re-resolves one host upstream and reports the result as the IP followed by a tag:
        /// "&lt;Error", "&lt;Same" or "&lt;New". With Reverse set it returns the reverse name for
        /// OldIP instead and leaves the cache untouched.
        /// </summary>
        public static string RefreshSingleIP(string Host, string OldIP, bool Reverse)
        {
            if (Reverse)
            {
                return SafeGetHost(OldIP, ServerIP, ServerPort).Host;
            }
            DNSLookup lookup = new DNSLookup(Host, "", false);
            OldIP = Extentions.ChopOffAfter(OldIP, " ").Trim();
            if (OldIP == "0.0.0.0")
            {
                return "0.0.0.0 <Error";
            }
            // For always-allowed hosts, names starting with "mypubip" are answered from a fresh
            // public-IP probe and names starting with "myip" from the local IPv4 address; every
            // other host is resolved upstream.
            if (Helper.AllwaysAllowHosts(Host.ToLower()))
            {
                if (Host.ToLower().StartsWith("mypubip"))
                {
                    Helper.GetMyPublicIPNow();
                    lookup.IP = Helper.MyPublicIP;
                }
                else if (Host.StartsWith("myip"))
                {
                    lookup.IP = Helper.MyIP4;
                }
                else
                {
                    lookup = SafeGetIP(Host, ServerIP, ServerPort);
                }
            }
            else
            {
                lookup = SafeGetIP(Host, ServerIP, ServerPort);
            }
            // An empty answer yields " <Error", with a leading space, because the empty IP is
            // still prepended.
            if (lookup.IP.Length == 0)
            {
                return (lookup.IP + " <Error");
            }
            // An unchanged address leaves the cache as it is.
            if (OldIP == lookup.IP)
            {
                return (lookup.IP + " <Same");
            }
            string LastWhoisMessage = "";
            WhoJsonItem item = WhoisServer.GetWhois(lookup.IP, lookup.Host, ref LastWhoisMessage, false);
            // The old entry for the host is removed so that AddCacheLookup stores a fresh one
            // carrying the new whois data. Monitor locks are re-entrant, so the nested lock taken
            // inside AddCacheLookup on this thread does not deadlock.
            lock (CacheLookup)
            {
                RemoveBadItem(lookup.Host);
                RemoveBadItem(lookup.IP);
                if (CacheLookup.ContainsKey(lookup.Host))
                {
                    try
                    {
                        CacheLookup.Remove(lookup.Host);
                    }
                    catch (Exception)
                    {
                    }
                }
                AddCacheLookup(lookup, LookupTypes.IP, item.Whois, item.ASN, item.Mode, item.Country, null);
            }
            return (lookup.IP + " <New");
        }

        public static void SaveSetting(string Name, string Value)
        {
            Helper.SaveSetting(Name, Value);
        }

        public static void LogMessage(EndPoint remoteEndPoint, string Msg, SessionState state, string ToolTips)
        {
            LogMessage(remoteEndPoint, Msg, state, ToolTips, "0.0.0.0");
        }

        /// <summary>
        /// Logs a server message as a Session. A message identical to the last one logged is
        /// dropped, so an error repeated in a loop produces a single row. AddSession may still drop
        /// the row when AutoHide is on.
        /// </summary>
        public static void LogMessage(EndPoint remoteEndPoint, string Msg, SessionState state, string ToolTips, string IP)
        {
            if (!(LastMsg == Msg))
            {
                Session oSession = new Session(remoteEndPoint, Msg, state, ToolTips, IP);
                AddSession(oSession);
                LastMsg = Msg;
            }
        }

        /// <summary>
        /// Asks BlockLookup subscribers whether to block this session. When blocked, a session with
        /// a requested IP (a reverse query) becomes R_Block, and any other becomes Block. A tooltip
        /// that is already set is kept.
        /// </summary>
        internal static bool IsCodeBlockingLookup(Session oSession)
        {
            bool Blocked = false;
            // The event is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            DelBlockLookup BlockLookupHandlers = BlockLookup;
            if (BlockLookupHandlers != null)
            {
                try
                {
                    // Any exception thrown by a subscriber is swallowed and the lookup is treated
                    // as not blocked, since Blocked stays false.
                    Blocked = BlockLookupHandlers(oSession);
                }
                catch
                {
                }
                if (Blocked && (oSession.IPRequested.Length > 0))
                {
                    oSession.State = SessionState.R_Block;
                    if (oSession.ToolTips.Length == 0)
                    {
                        oSession.ToolTips = "Blocked IP sent to " + RedirectBlockIP;
                    }
                    oSession.Blocked = true;
                }
                else if (Blocked)
                {
                    oSession.State = SessionState.Block;
                    if (oSession.ToolTips.Length == 0)
                    {
                        oSession.ToolTips = "Blocked host sent to " + RedirectBlockIP;
                    }
                    oSession.Blocked = true;
                }
            }
            return Blocked;
        }

        /// <summary>
        /// Forgets the failure count for a host or IP; LateDnsClientReply and RefreshSingleIP call
        /// it before caching a fresh answer.
        /// </summary>
        internal static void RemoveBadItem(string HostOrIP)
        {
            // Check and remove happen under the lock that AddBadItem takes.
            lock (CacheBadItems)
            {
                if (CacheBadItems.ContainsKey(HostOrIP))
                {
                    CacheBadItems.Remove(HostOrIP);
                }
            }
        }

        /// <summary>
        /// Reports whether a host or IP has failed more than MaxCount times. BadCount is set only
        /// when an entry exists. With MaxCount 3, a count of 3 returns false and a count of 4
        /// returns true.
        /// </summary>
        internal static bool IsBadItem(string HostOrIP, int MaxCount, ref int BadCount)
        {
            if (!CacheBadItems.ContainsKey(HostOrIP))
            {
                return false;
            }
            BadCount = CacheBadItems[HostOrIP];
            return (CacheBadItems[HostOrIP] > MaxCount);
        }

        /// <summary>
        /// Counts a failure for a host or IP and records it as the newest request in the two-slot
        /// Lookup1/Lookup2 history that NeedToChoke reads.
        /// </summary>
        internal static void AddBadItem(string HostOrIP)
        {
            lock (CacheBadItems)
            {
                // Trace: with slots 1=a and 2=b, a request for c ends as 1=c and 2=a. When Lookup2
                // already names the host, no swap happens and both slots end up naming it.
                if (Lookup2.Host != HostOrIP)
                {
                    // The slots swap: the last request moves to Lookup2 and Lookup1 takes this one.
                    Lookup Older = Lookup2;
                    Lookup2 = Lookup1;
                    Lookup1 = Older;
                }
                // The time stamp set here is what NeedToChoke measures its 200 ms window from.
                Lookup1.Host = HostOrIP;
                Lookup1.LastUsed = DateTime.Now;
                // A first failure starts the count at 1; the dictionary ignores case, so "A.com"
                // and "a.com" share one count.
                if (!CacheBadItems.ContainsKey(HostOrIP))
                {
                    CacheBadItems.Add(HostOrIP, 1);
                }
                else
                {
                    CacheBadItems[HostOrIP] = CacheBadItems[HostOrIP] + 1;
                }
            }
        }

        /// <summary>
        /// Renames the first cache entry whose current IP matches and clears its reverse name. The
        /// dictionary key is not changed, so the entry stays filed under its old host name.
        /// </summary>
        internal static void ChangeHostName(string IP, string Host)
        {
            if (CacheLookup == null)
            {
                ReStartCache(false);
            }
            lock (CacheLookup)
            {
                foreach (Lookup lookup in CacheLookup.Values)
                {
                    if (lookup.IP1 == IP)
                    {
                        lookup.Host = Host;
                        lookup.ReverseLookup = "";
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Unpacks a DNSLookup answer, including its raw Reply bytes, into the main overload.
        /// </summary>
        internal static void AddCacheLookup(DNSLookup DL, LookupTypes LookupType, string Whois, int ASN, WhoisModes Mode, string CountryCode, DelDoneWork DoneWork)
        {
            AddCacheLookup(DL.IP, DL.Host, LookupType, Whois, ASN, Mode, CountryCode, DL.Reply, DoneWork);
        }

        /// <summary>
        /// Caches an answer under the trimmed host. New entries are added only when the host key is
        /// absent, and each one counts as a miss. Addresses outside the local machine and subnet
        /// also start a background reverse lookup.
        /// </summary>
        internal static void AddCacheLookup(string IP, string Host, LookupTypes LookupType, string Whois, int ASN, WhoisModes Mode, string CountryCode, byte[] Reply, DelDoneWork DoneWork)
        {
            Host = Host.Trim();
            if (CacheLookup == null)
            {
                ReStartCache(false);
            }
            if (LookupType == LookupTypes.IP)
            {
                // This probe also counts a hit on any matched entry and makes it LastIPLookup.
                Lookup Known = GetCacheLookupRerverse(IP);
                // A non-empty host means an entry was found for the IP. An entry of another type,
                // such as Reverse or Local, is retyped to IP and renamed to this host, and no new
                // entry is added.
                if ((Known.Host.Length > 0) && (Known.LookupType != LookupTypes.IP))
                {
                    Known.LookupType = LookupTypes.IP;
                    Known.Host = Host;
                    return;
                }
            }
            lock (CacheLookup)
            {
                // Frees a choke slot that names this value, so the next request for it is not
                // throttled by NeedToChoke.
                RemoveChoke(IP);
                if (!CacheLookup.ContainsKey(Host))
                {
                    Lookup lookup = new Lookup(IP, "", Host, Whois, ASN, Mode, LookupType, CountryCode);
                    MissCount++;
                    CacheLookup.Add(Host, lookup);
                    // Local and same-subnet addresses skip the reverse lookup; StartReverseLookup
                    // also gives subdomain addresses the name "Local" without any query.
                    if (!Helper.IsLocalMachine(IP) && !Helper.IsMySubnet(IP))
                    {
                        lookup.StartReverseLookup(DoneWork);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the host was last requested less than 200 ms ago. A host found in
        /// neither slot is measured against Lookup2's time. Example: a slot stamped at t and a
        /// check at t+150 ms gives 150 ms, so the result is true.
        /// </summary>
        internal static bool NeedToChoke(string Host)
        {
            TimeSpan span;
            if (Lookup1.Host == Host)
            {
                span = DateTime.Now - Lookup1.LastUsed;
            }
            else
            {
                span = DateTime.Now - Lookup2.LastUsed;
            }
            return (span.TotalMilliseconds < 200.0);
        }

        /// <summary>
        /// Ends throttling by renaming a slot to localhost. Only one slot is cleared per call, and
        /// Lookup1 is checked first.
        /// </summary>
        internal static void RemoveChoke(string HostOrIP)
        {
            // Prefix match: "ab" also clears a slot holding "abc.com", and an empty argument
            // always clears Lookup1.
            if (Lookup1.Host.StartsWith(HostOrIP))
            {
                Lookup1.Host = "localhost";
            }
            else if (Lookup2.Host.StartsWith(HostOrIP))
            {
                Lookup2.Host = "localhost";
            }
        }

        /// <summary>
        /// Caches the answer to a reverse query. An existing entry for the host only has its IP
        /// replaced, and only when CanUpdate is set. An entry already holding the IP as its current
        /// or previous address stops the add. Otherwise a Reverse entry is added and counts as a
        /// miss.
        /// </summary>
        internal static void AddCacheLookupRerverse(string IP, string Host, string Whois, int ASN, WhoisModes Mode, string CountryCode, bool CanUpdate, bool DoWhois, DelDoneWork DoneWork)
        {
            Host = Host.Trim();
            if (Host.ToLower() == "bad_unknown")
            {
                Host = "BAD_" + IP;
            }
            lock (CacheLookup)
            {
                RemoveChoke(Host);
                if (CacheLookup.ContainsKey(Host))
                {
                    if (CanUpdate)
                    {
                        CacheLookup[Host].IP1 = IP;
                    }
                    return;
                }
                foreach (Lookup Known in CacheLookup.Values)
                {
                    if (Known.IP1 == IP)
                    {
                        return;
                    }
                    if ((Known.IP2.Length > 0) && (Known.IP2 == IP))
                    {
                        return;
                    }
                }
                // The host doubles as the reverse name, except for "bad_" keys, which keep an
                // empty reverse name.
                Lookup lookup = new Lookup(IP, "", Host, Whois, ASN, Mode, LookupTypes.Reverse, CountryCode);
                if (!Host.ToLower().StartsWith("bad_"))
                {
                    lookup.ReverseLookup = Host;
                }
                CacheLookup.Add(Host, lookup);
                MissCount++;
            }
        }

        /// <summary>
        /// Starts a background cache refresh. It refuses with a message box when a refresh is
        /// already running or the server is stopped.
        /// </summary>
        public static void RefreshHosts()
        {
            if (RefreshHostsRunning)
            {
                Helper.ShowMessage("Sorry but refresh is already running", "Cache Refresh", MessageBoxIcon.Asterisk);
            }
            else if (!Running)
            {
                Helper.ShowMessage("Sorry but DNS Service must be running", "Cache Refresh", MessageBoxIcon.Asterisk);
            }
            else
            {
                // The flag is set before the thread is started, so a second call right after the
                // first cannot start two refreshes.
                RefreshHostsRunning = true;
                ThreadManager.GetThread(RefreshHostsNow, ThreadPriority.Normal, 30, true, "RefreshHostsNow");
            }
        }

        /// <summary>
        /// Walks a snapshot of the cache, so no lock is held while it sleeps and queries. It marks
        /// long-unused entries as deleted, fills in missing whois data, and re-resolves stale IP
        /// entries upstream, pacing its queries with sleeps. It then saves the cache and reports
        /// how many entries were refreshed.
        /// </summary>
        public static void RefreshHostsNow()
        {
            int Refreshed = 0;
            // A name generated by Helper.CorruptValue is resolved first. Any address it returns is
            // kept in BullShitReplyIP and compared with each refreshed answer.
            BullShitReplyTestTime = DateTime.Now;
            BullShitReplyIP = SafeGetIP(Helper.CorruptValue("somebullshitname") + ".com", ServerIP, ServerPort).IP;
            int Errors = 0;
            Dictionary<string, Lookup> Entries = new Dictionary<string, Lookup>();
            if (CacheLookup == null)
            {
                ReStartCache(false);
            }
            lock (CacheLookup)
            {
                foreach (string Host in CacheLookup.Keys)
                {
                    Entries.Add(Host, CacheLookup[Host]);
                }
            }
            foreach (string Host in Entries.Keys)
            {
                // Checked per entry, so stopping the server ends the walk after the current item;
                // progress is saved and the running flag is cleared.
                if (!Running)
                {
                    SaveDNSTable(true);
                    RefreshHostsRunning = false;
                    return;
                }
                bool IsLocal = false;
                Lookup lookup = Entries[Host];
                TimeSpan SinceUpdated = DateTime.Now - lookup.LastUpdated;
                TimeSpan SinceUsed = DateTime.Now - lookup.LastUsed;
                // Entries unused for more than 4 days are marked deleted. SaveDNSTable leaves them
                // out of the file, and the re-resolve step below skips them, but the whois step
                // still runs for them.
                if (SinceUsed.TotalDays > 4.0)
                {
                    lookup.Deleted = true;
                }
                if (Helper.IsLocalMachine(lookup.IP1))
                {
                    IsLocal = true;
                }
                else if (Helper.IsMySubnet(lookup.IP1))
                {
                    IsLocal = true;
                }
                // Local entries never carry an ASN, and an empty or "unknown" whois text becomes
                // "Local".
                if (lookup.LookupType == LookupTypes.Local)
                {
                    lookup.ASN = 0;
                    if ((lookup.Whois.ToLower() == "unknown") || (lookup.Whois.Length == 0))
                    {
                        lookup.Whois = "Local";
                    }
                }
                else if ((lookup.Whois.Length == 0) || (lookup.ASN == 0))
                {
                    // Whois data is fetched for non-local entries that lack whois text or an ASN,
                    // and is bound only when the result has whois text.
                    WhoJsonItem whois = WhoisServer.GetWhois(lookup.IP1, lookup.Host, ref lookup.CountryCode, UseWhois, lookup.DoneWorkPassOn);
                    if (whois.Whois.Length > 0)
                    {
                        BindWhoisToLookup(whois, lookup);
                    }
                }
                // Only IP-type entries that were updated more than 6 hours ago, are not on this
                // machine or subnet, are not deleted and whose host does not start with "whois-"
                // are re-resolved.
                if (((SinceUpdated.TotalHours > 6.0) && ((lookup.LookupType == LookupTypes.IP) && (!IsLocal && !lookup.Deleted))) && !lookup.Host.ToLower().StartsWith("whois-"))
                {
                    // Stamped before the query, so an entry whose query fails still waits another
                    // 6 hours.
                    lookup.LastUpdated = DateTime.Now;
                    // Pacing: 250 ms for each of the first 50 queries and 500 ms afterwards, so 60
                    // queries sleep at least 50×0.25 + 10×0.5 = 17.5 s.
                    if (Refreshed < 50)
                    {
                        Thread.Sleep(250);
                    }
                    else
                    {
                        Thread.Sleep(500);
                    }
                    string NewIP = SafeGetIP(Host, ServerIP, ServerPort).IP;
                    // An answer equal to the generated name's address is logged as fake and leaves
                    // the error run unchanged.
                    if ((BullShitReplyIP.Length > 0) && (NewIP == BullShitReplyIP))
                    {
                        LogMessage(null, "DNS sent fake reply for " + Host, SessionState.ServerMsg, "Refresh DNS");
                    }
                    else if (NewIP.Length == 0)
                    {
                        // Errors counts empty answers in a row. The fifth in a row ends the walk
                        // with a message and without saving the cache.
                        Errors++;
                        if (Errors > 4)
                        {
                            Helper.ShowMessage("The upstream DNS server has returned too many errors", "Cache Refresh", MessageBoxIcon.Asterisk);
                            RefreshHostsRunning = false;
                            return;
                        }
                    }
                    else
                    {
                        Errors = 0;
                    }
                    Refreshed++;
                    // The reverse name is fetched only when it is missing or holds
                    // "Whois-Error:201". Both branches below sleep 500 ms.
                    if ((NewIP.Length > 0) && ((lookup.ReverseLookup.Length == 0) || (lookup.ReverseLookup == "Whois-Error:201")))
                    {
                        if (Refreshed < 100)
                        {
                            Thread.Sleep(500);
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                        string Reverse = Lookup.GetReverseLookup(NewIP);
                        if (Reverse.Length > 0)
                        {
                            lookup.ReverseLookup = Reverse;
                        }
                    }
                    if (NewIP.Length > 0)
                    {
                        // On a change, the old address moves to IP2 so that GetCacheLookupRerverse
                        // still finds the entry by it, and whois is fetched again for the new
                        // address.
                        if (lookup.IP1 != NewIP)
                        {
                            LogMessage(null, "Changed " + lookup.Host + " from " + lookup.IP1, SessionState.ServerMsg, "", NewIP);
                            lookup.IP2 = lookup.IP1;
                            lookup.IP1 = NewIP;
                            WhoJsonItem NewWhois = WhoisServer.GetWhois(lookup.IP1, lookup.Host, ref lookup.CountryCode, UseWhois, lookup.DoneWorkPassOn);
                            if (NewWhois.Whois.Length > 0)
                            {
                                BindWhoisToLookup(NewWhois, lookup);
                            }
                        }
                    }
                }
            }
            // Runs only when the walk completes; the early exits above skip this final reload,
            // save and report.
            DNSHelper.LoadHostFileData(false);
            SaveDNSTable(true);
            Helper.ShowMessage("DNS Cache had " + Refreshed + " records refreshed", "Cache Refresh", MessageBoxIcon.Asterisk);
            RefreshHostsRunning = false;
        }

        /// <summary>
        /// Zeroes the hit counter of every cached entry; Clear calls this before it replaces the
        /// cache.
        /// </summary>
        internal static void ResetHits()
        {
            lock (CacheLookup)
            {
                foreach (Lookup lookup in CacheLookup.Values)
                {
                    lookup.Hits = 0;
                }
            }
        }

        /// <summary>
        /// Resolves a host from fixed rules and then from the cache, without an upstream query for
        /// the name itself. An empty host returns an entry with no IP. A miss returns a new entry
        /// whose IP1 is empty. A hit returns the shared cached object, so changes made by callers
        /// reach the cache.
        /// </summary>
        public static Lookup GetCacheLookup(string Host)
        {
            string PublicIP;
            string Name;
            Lookup lookup = new Lookup("", Host);
            if (Host.Length == 0)
            {
                return lookup;
            }
            // An IPv4 literal is its own answer and is neither lower-cased nor cached.
            if (Helper.IsIP4Address(Host))
            {
                lookup.IP1 = Host;
                return lookup;
            }
            Host = Host.ToLower();
            if (Host.EndsWith(".onion"))
            {
                lookup.CountryCode = "N/A";
                lookup.ReverseLookup = "Tor Network";
                lookup.IP1 = Helper.MyIP4;
                return lookup;
            }
            // "local" and "localhost" map to loopback.
            if ((Host.ToLower() == "local") || (Host.ToLower() == "localhost"))
            {
                lookup.CountryCode = "N/A";
                lookup.ReverseLookup = "N/A";
                lookup.IP1 = "127.0.0.1";
                return lookup;
            }
            // Names ending in ".abc" are sent to RedirectBlockIP and labelled as a program block.
            if (Host.EndsWith(".abc"))
            {
                lookup.CountryCode = "N/A";
                lookup.ReverseLookup = "Program Block";
                lookup.IP1 = RedirectBlockIP;
                return lookup;
            }
            // A repeat of LastHostLookup's host returns that object without counting a hit.
            if (LastHostLookup.Host.ToLower() == Host)
            {
                return LastHostLookup;
            }
            if ((Host == "mypublicip") || Host.StartsWith("mypublicip."))
            {
                Helper.GetMyPublicIPNow();
                PublicIP = Helper.MyPublicIP;
                if (PublicIP != "4.3.2.1")
                {
                    if (CacheLookup == null)
                    {
                        ReStartCache(false);
                    }
                    lock (CacheLookup)
                    {
                        if (CacheLookup.ContainsKey(Host))
                        {
                            CacheLookup[Host].IP1 = PublicIP;
                        }
                        // An IP already known under a different name first loses every entry whose
                        // name starts with "mypubip", then is added again under this host.
                        if (!MachineNames.ContainsKey(PublicIP))
                        {
                            AddMachineName(PublicIP, Host);
                        }
                        else if (!MachineNames.ContainsKey(PublicIP) || (MachineNames[PublicIP] != Host))
                        {
                            lock (MachineNames)
                            {
                                try
                                {
                                    // The keys are copied first, so every old entry can be removed.
                                    foreach (string IP in new List<string>(MachineNames.Keys))
                                    {
                                        Name = MachineNames[IP];
                                        if (Name.ToLower().StartsWith("mypubip"))
                                        {
                                            MachineNames.Remove(IP);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                            AddMachineName(PublicIP, Host);
                        }
                    }
                }
            }
            // "myip" names answer with this machine's IPv4 address and are never cached.
            if ((Host == "myip") || Host.StartsWith("myip."))
            {
                lookup.CountryCode = "N/A";
                lookup.ReverseLookup = "Local";
                lookup.IP1 = Helper.MyIP4;
                return lookup;
            }
            // Hosts listed in NoCache.txt return an uncached empty answer. The test is a substring
            // search for "host,", so a query for "b.com" also matches a listed "ab.com,".
            if ((NoCacheList.Length > 0) && (NoCacheList.IndexOf(Host + ",") > -1))
            {
                return lookup;
            }
            if (CacheLookup == null)
            {
                ReStartCache(false);
            }
            // The generated-name test is repeated at most once an hour. Start and Clear set the
            // test time 58 minutes back, so the first test runs about 2 minutes later.
            TimeSpan SinceTest = DateTime.Now - BullShitReplyTestTime;
            if (SinceTest.TotalMinutes > 60.0)
            {
                BullShitReplyTestTime = DateTime.Now;
                BullShitReplyIP = SafeGetIP(Helper.CorruptValue("somebullshitname") + ".com", ServerIP, ServerPort).IP;
            }
            lock (CacheLookup)
            {
                // A hit counts toward HitCount and the entry's own Hits.
                if (CacheLookup.ContainsKey(Host))
                {
                    HitCount++;
                    lookup = CacheLookup[Host];
                    lookup.Hits++;
                    return lookup;
                }
            }
            return lookup;
        }

        /// <summary>
        /// Decides the value used as a session's Visible flag from hit count and recency. An entry
        /// idle for more than 30 minutes gives true. Otherwise bursts give false: more than 2 hits
        /// within 5 s, more than 5 within 15 s, more than 8 within 60 s, or more than 15 at any
        /// time. Example: 6 hits with the last use 10 s ago gives false; 4 hits gives true.
        /// </summary>
        internal static bool TestCanHide(int Hits, DateTime LastUsed)
        {
            TimeSpan SinceUsed = DateTime.Now - LastUsed;
            if (SinceUsed.TotalMinutes > 30.0)
            {
                return true;
            }
            if ((Hits > 2) && (SinceUsed.TotalSeconds < 5.0))
            {
                return false;
            }
            if ((Hits > 5) && (SinceUsed.TotalSeconds < 15.0))
            {
                return false;
            }
            if ((Hits > 8) && (SinceUsed.TotalSeconds < 60.0))
            {
                return false;
            }
            if (Hits > 15)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies an entry's whois details out through the ref parameters, counts a hit and returns
        /// the entry's host. It may also set LastIPLookup and update Visible.
        /// </summary>
        private static string SetLookupIPValues(Lookup L, bool SetNewLastLookup, ref string ReverseLookup, ref string Whois, ref int ASN, ref WhoisModes Mode, ref string CountryCode, ref bool Visible, ref int Hits)
        {
            if (SetNewLastLookup)
            {
                LastIPLookup = L;
            }
            ReverseLookup = L.ReverseLookup;
            CountryCode = L.CountryCode;
            Whois = L.Whois;
            ASN = L.ASN;
            Mode = L.Mode;
            L.Hits++;
            Hits = L.Hits;
            // Every tenth hit leaves Visible unchanged, so the 20th hit on an entry does not run
            // the test.
            if (AutoHide && ((L.Hits % 10) != 0))
            {
                Visible = TestCanHide(L.Hits, L.LastUsed);
            }
            // Stamped after the test, so TestCanHide measures the time since the previous use, not
            // this one.
            L.LastUsed = DateTime.Now;
            RemoveChoke(L.Host);
            return L.Host;
        }

        /// <summary>
        /// Finds the entry for an IP in this order: LastIPLookup, then MachineNames for
        /// local-subdomain addresses, then a scan of the cache. A current-IP match wins over a
        /// previous-IP match. No match returns a new entry with an empty host and type None.
        /// </summary>
        internal static Lookup GetCacheLookupRerverse(string IP)
        {
            if (LastIPLookup.IP1 == IP)
            {
                LastIPLookup.Hits++;
                return LastIPLookup;
            }
            // Builds a detached entry from the stored machine name. It is not added to the cache
            // and counts no hit.
            if (Helper.IsMySubDomain(IP) && MachineNames.ContainsKey(IP))
            {
                LastIPLookup = new Lookup(IP, "", MachineNames[IP], Helper.MySubDomain, 0, WhoisModes.NA, LookupTypes.None, "N/A");
                return LastIPLookup;
            }
            if (CacheLookup == null)
            {
                ReStartCache(false);
            }
            // When several entries hold the IP as their previous address, the last one met in the
            // scan is used.
            Lookup PreviousIPMatch = null;
            lock (CacheLookup)
            {
                foreach (Lookup lookup in CacheLookup.Values)
                {
                    if (lookup.IP1 == IP)
                    {
                        lookup.Hits++;
                        LastIPLookup = lookup;
                        return lookup;
                    }
                    if (lookup.IP2 == IP)
                    {
                        PreviousIPMatch = lookup;
                    }
                }
                if (PreviousIPMatch != null)
                {
                    PreviousIPMatch.Hits++;
                    LastIPLookup = PreviousIPMatch;
                    return PreviousIPMatch;
                }
            }
            // This fallback is not stored and does not replace LastIPLookup.
            return new Lookup(IP, "", "", "", 0, WhoisModes.NA, LookupTypes.None, "");
        }

        /// <summary>
        /// Forward query through DNSClient, with LateDnsClientReply receiving answers that arrive
        /// after the wait, so a slow answer still reaches the cache.
        /// </summary>
        internal static DNSLookup SafeGetIP(string Host, string ServerIP, int ServerPort)
        {
            // Attempts fixed at 1.
            return DNSClient.DNSLookup(Host, ServerIP, ServerPort, LateDnsClientReply, 1, true);
        }

        /// <summary>
        /// Reverse counterpart of SafeGetIP; the IP is sent in place of a host name and the
        /// answer's Host carries the name.
        /// </summary>
        internal static DNSLookup SafeGetHost(string IP, string ServerIP, int ServerPort)
        {
            return DNSClient.DNSLookup(IP, ServerIP, ServerPort, LateDnsClientReply, 1, true);
        }

        /// <summary>
        /// Resolves a LAN machine's name in the background, first through the system resolver. The
        /// original DNS server (unless it is this machine) and then the DHCP server are tried on
        /// port 53 while no name has been found. The result replaces the bare IP that
        /// GetMachineName stored as the name, and the names are saved.
        /// </summary>
        private static void GetLocalHost(string LocalMachineIP)
        {
            string hostName = "";
            try
            {
                IPHostEntry hostEntry = Dns.GetHostEntry(LocalMachineIP);
                hostName = hostEntry.HostName;
            }
            catch (Exception)
            {
            }
            if ((hostName.Length == 0) && ((Helper.OriginalDnsIPAddress.Length > 0) && !Helper.IsLocalMachine(Helper.OriginalDnsIPAddress)))
            {
                hostName = SafeGetHost(LocalMachineIP, Helper.OriginalDnsIPAddress, 53).Host;
            }
            if ((hostName.Length == 0) && (Helper.DhcpServerIP.Length > 0))
            {
                hostName = SafeGetHost(LocalMachineIP, Helper.DhcpServerIP, 53).Host;
            }
            // An empty answer, or one that just echoes the address, becomes "Unknown".
            if ((hostName.Length == 0) || (hostName == LocalMachineIP))
            {
                hostName = "Unknown";
            }
            // A trailing DNS suffix is cut, so "pc1.home" with suffix "home" becomes "pc1".
            if (hostName.ToLower().EndsWith("." + Helper.DnsSuffix.ToLower()))
            {
                hostName = Extentions.ChopOffAfter(hostName, "." + Helper.DnsSuffix.ToLower()).Trim();
            }
            AddMachineName(LocalMachineIP, hostName);
            SaveMachines();
        }

        public static void SaveMachines()
        {
            SaveDic(MachineNames, Helper.RootPath + "MachineNames.xml");
        }
        
        /// <summary>
        /// Records a LAN machine name, stored lower-cased under its IP.
        /// </summary>
        internal static void AddMachineName(string LocalMachineIP, string LocalName)
        {
            // While the suffix is still "unknown", a name reported for the gateway or DHCP server
            // becomes the DNS suffix.
            if ((Helper.DnsSuffix.ToLower() == "unknown") && ((LocalMachineIP == Helper.GateWayIP) || (LocalMachineIP == Helper.DhcpServerIP)))
            {
                Helper.DnsSuffix = LocalName;
            }
            // Names containing "unknown" are kept in MachineNames but are not added to the lookup
            // cache.
            if (LocalName.ToLower().IndexOf("unknown") == -1)
            {
                AddCacheLookup(LocalMachineIP, LocalName, LookupTypes.Local, Helper.DnsSuffix, 0, WhoisModes.NA, "", null, null);
            }
            lock (MachineNames)
            {
                if (MachineNames.ContainsKey(LocalMachineIP))
                {
                    MachineNames[LocalMachineIP] = LocalName.ToLower();
                }
                else
                {
                    MachineNames.Add(LocalMachineIP, LocalName.ToLower());
                }
            }
        }

        /// <summary>
        /// Maps a client address to a machine name and returns the bare IP through MachineIP. An
        /// unknown IP is stored with itself as its name while a background GetLocalHost runs, so
        /// the first call returns the IP and later calls return the resolved name.
        /// </summary>
        internal static string GetMachineName(string IP, ref string MachineIP)
        {
            IP = Extentions.ChopOffAfter(IP, ":");
            MachineIP = IP;
            if (IP == "127.0.0.1")
            {
                return Environment.MachineName.ToLower();
            }
            lock (MachineNames)
            {
                if (MachineNames.ContainsKey(IP))
                {
                    return MachineNames[IP];
                }
                // This machine's own addresses give the machine name at once, without a lookup.
                if (Helper.IsLocalMachine(IP))
                {
                    try
                    {
                        MachineNames.Add(IP, Environment.MachineName.ToLower());
                    }
                    catch { }
                    return Environment.MachineName.ToLower();
                }
                try
                {
                    // Storing the IP as its own name first means a second call arrives at the
                    // branch above and returns the IP without starting another lookup.
                    MachineNames.Add(IP, IP);
                }
                catch { }
                // Each background lookup gets its own IP, so two started together resolve both.
                ThreadManager.GetThread(() => GetLocalHost(IP), ThreadPriority.Normal, 30, true, "GetLocalHost");
                return IP;
            }
        }

        /// <summary>
        /// Resets per-run state: choke slots, whois and process helpers, pending sessions, failure
        /// counts, counters and cached hit counts. With ClearCacheToo, the cache and machine names
        /// are emptied and the empty state is written to disk before ReStartCache runs, so only the
        /// seeded local entries remain and saved lookups are gone.
        /// </summary>
        public static void Clear(bool ClearCacheToo)
        {
            Lookup1 = new Lookup("127.0.0.1", "", "localhost", "", 0, WhoisModes.NA, LookupTypes.Local, "");
            Lookup2 = new Lookup("127.0.0.1", "", "localhost", "", 0, WhoisModes.NA, LookupTypes.Local, "");
            IPWhois = "";
            Helper.ClearCookies();
            ForceIPAddress.Clear();
            WhoisServer.Stop(true);
            DNSClient.ResizeLookups(true);
            CountryCodes.Clear();
            ProcessEngine.Clear();
            // The generated-name test runs again about 2 minutes after a clear.
            BullShitReplyTestTime = DateTime.Now.AddMinutes(-58.0);
            lock (Sessions)
            {
                Sessions = new Dictionary<int, Session>();
            }
            lock (CacheBadItems)
            {
                CacheBadItems = new Dictionary<string, int>();
            }
            MissCount = 0;
            HitCount = 0;
            SesssionCount = 0;
            ResetHits();
            // The order matters: the empty cache is saved before the rebuild, so ReStartCache
            // reads back an empty file.
            if (ClearCacheToo)
            {
                CacheLookup = new Dictionary<string, Lookup>();
                MachineNames = new Dictionary<string, string>();
                SaveDNSTable(false);
                ReStartCache(false);
                LogMessage(null, "Cache Cleared", SessionState.ServerMsg, "", "0.0.0.0");
                ProxyIP1 = Helper.GetProperty("ProxyServer1", "127.0.0.1");
                ProxyIP2 = Helper.GetProperty("ProxyServer2", "");
            }
        }

        /// <summary>
        /// Answers one HTTP request made to the block address with a 200 page that names the
        /// blocked host and path, HTML-encoded. The connection is closed whether or not data
        /// arrived.
        /// </summary>
        private static void ProcessTCPBlock(TcpClient client)
        {
            byte[] buf = new byte[4000];
            NetworkStream stream = client.GetStream();
            // Waits once for 100 ms when nothing has arrived yet; after that, with still no data,
            // the client is just closed.
            if (!stream.DataAvailable)
            {
                Thread.Sleep(100);
            }
            if (stream.DataAvailable)
            {
                // A single read of up to 4000 bytes; a request longer than that is answered from
                // its first part.
                int Length = stream.Read(buf, 0, buf.Length);

                string Host = "";
                // Lines are split on HTTP's CRLF via a marker character; the URL is the second
                // word of the request line.
                string[] Lines = Encoding.ASCII.GetString(buf, 0, Length).Replace("\r\n", "¬").Split(new char[] { '¬' });
                string url = Extentions.ChopOffAfter(Extentions.ChopOffBefore(Lines[0], " "), " ");
                foreach (string Line in Lines)
                {
                    if (Line.ToLower().StartsWith("host"))
                    {
                        Host = Extentions.ChopOffBefore(Line, ":");
                    }
                }
                // Content-Length counts characters, which equals the byte count because the reply
                // is encoded as ASCII with one byte per character.
                string Page = "<html>" + BlockServerName + "<br />Blocked&nbsp;" + WebUtility.HtmlEncode(Host + url) + "</html>";
                string Reply = "HTTP/1.1 200 OK\r\nServer: dns-block-reply\r\nContent-Length: " + Page.Length + "\r\nContent-Type: text/html\r\n\r\n" + Page;
                byte[] bytes = Encoding.ASCII.GetBytes(Reply);
                try
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                catch (IOException)
                {
                }
            }
            if (client != null)
            {
                client.Close();
            }
        }

        /// <summary>
        /// Opens a web page with details for an IPv4 address; which site is chosen depends on
        /// whether local whois data has an ASN. Other input is ignored.
        /// </summary>
        public static void ShowWhoisDetail(string IP)
        {
            if (Helper.IsIP4Address(IP))
            {
                WhoJsonItem item = WhoisServer.FindWhois(IP);
                if (item.ASN == 0)
                {
                    Helper.OpenWithShell("http://ipinfo.io/" + IP);
                }
                else
                {
                    Helper.OpenWithShell("http://www.tcpiputils.com/browse/ip-address/" + IP);
                }
            }
        }

        /// <summary>
        /// Background job for the address in IPWhois. After 5 s it fetches that address's ASN, and
        /// after another 5 s it fetches the ASN's address ranges, logging the outcome. Addresses
        /// shorter than 5 characters are skipped. IPWhois is cleared at the end, but the early
        /// returns leave it set.
        /// </summary>
        private static void xxLoadWhoisDetails()
        {
            Thread.Sleep(5000);
            int newRanges = 0;
            if (IPWhois.Length < 5)
            {
                return;
            }
            WhoJsonItem item = WhoisServer.LoadWhoisASNForIP(IPWhois, true, null);
            if (item.ASN > 0)
            {
                Thread.Sleep(5000);
                newRanges = WhoisServer.LoadWhoisForASN(item.ASN);
                if (newRanges > 0)
                {
                    WhoJsonItem Found = WhoisServer.FindWhois(IPWhois);
                    if (Found.Whois.Length > 0)
                    {
                        LogMessage(null, "Whois loaded " + newRanges + " address ranges ASN=" + item.ASN, SessionState.ServerMsg, "Whois working OK", IPWhois);
                        if ((Found.ASN == 0) || (Found.Country.Length == 0))
                        {
                            WhoisServer.UpdateWhois(IPWhois, item.Whois, item.ASN, item.Country, WhoisModes.NA);
                        }
                    }
                    else
                    {
                        LogMessage(null, "Whois loaded " + newRanges + " address ranges ASN=" + item.ASN + " but did not include the IP", SessionState.ServerMsg, "Whois working OK", IPWhois);
                        if (IPWhois.Length < 5)
                        {
                            return;
                        }
                        string[] Parts = IPWhois.Split(new char[] { '.' });
                        string First = Parts[0] + "." + Parts[1] + "." + Parts[2] + ".0";
                        string Last = Parts[0] + "." + Parts[1] + "." + Parts[2] + ".255";
                        WhoisServer.AddNewLookup(First, Last, item.Whois, item.ASN, item.Country);
                    }
                }
                else if (newRanges == -6)
                {
                    LogMessage(null, "Whois only has ipv6 address for ranges ASN=" + item.ASN, SessionState.ServerError, "Whois could not get any ipv4 addresses", IPWhois);
                }
                else
                {
                    LogMessage(null, "Whois not working for address ranges ASN=" + item.ASN, SessionState.ServerError, "Whois not working for address ranges", IPWhois);
                }
            }
            else
            {
                LogMessage(null, "Whois not working for ASN Codes for IP=" + IPWhois, SessionState.ServerError, "Whois not working for ASN Code", IPWhois);
            }
            IPWhois = "";
        }

        /// <summary>
        /// Each TCP DNS connection is handled by its own TCPClientDns object.
        /// </summary>
        private static void ProcessTCPDns(TcpClient client)
        {
            new TCPClientDns(client);
        }

        /// <summary>
        /// Opens a 20-second window that IsAllowFor20Seconds reports.
        /// </summary>
        public static void AllowAllProxyServerFor20Seconds()
        {
            DateAllowAll20Seconds = DateTime.Now;
        }

        /// <summary>
        /// Called at time t, this returns true until t+20 s. The field's initial value is 200 s in
        /// the past, so it starts as false.
        /// </summary>
        public static bool IsAllowFor20Seconds()
        {
            return ((DateTime.Now - DateAllowAll20Seconds).TotalSeconds < 20.0);
        }

        /// <summary>
        /// Sends an HTTP GET to port 53 on loopback with the host in the path, and returns the
        /// lower-cased text between the html tags of the first 500 bytes. A "bad request" body maps
        /// to the fixed address 1.2.3.4.
        /// </summary>
        private static string DoDNSLookupTCP(string Host)
        {
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create("http://127.0.0.1:53/" + Host + "/DnsTCP");
            request.UserAgent = "Mozilla/5.0 (dns-lookup)";
            WebResponse response = request.GetResponse();
            Stream responseStream = response.GetResponseStream();
            byte[] buffer = new byte[500];
            int Length = responseStream.Read(buffer, 0, buffer.Length);
            string text = Extentions.ChopOffAfter(Extentions.ChopOffBefore(Encoding.ASCII.GetString(buffer, 0, Length).ToLower(), "<html>"), "</html>").Trim();
            if (text == "bad request")
            {
                return "1.2.3.4";
            }
            response.Close();
            return text;
        }

        /// <summary>
        /// Callback set on WhoisServer by Start; messages are logged only while UseWhois is on.
        /// </summary>
        public static void WhoisMessage(string Name, string Value)
        {
            if (UseWhois)
            {
                LogMessage(null, "Whois " + Value, SessionState.ServerMsg, "Whois message", "0.0.0.0");
            }
        }

        public static bool Start()
        {
            if (Running)
            {
                return false;
            }
            try
            {
                // Inbound rules cover the listening port for UDP and TCP; outbound rules cover the
                // upstream DNS port and TCP ports 43, 80 and 443.
                FireWall.AllowThisProgram("udp", "", ClientPort.ToString(), "in");
                FireWall.AllowThisProgram("tcp", "", ClientPort.ToString(), "in");
                FireWall.AllowThisProgram("udp", ServerPort.ToString(), "", "out");
                FireWall.AllowThisProgram("tcp", "43,80,443", "", "out");
            }
            catch (Exception)
            {
                ShowMessage("Could not open UDP port " + ClientPort + " in the firewall", "Firewall", MessageBoxIcon.Asterisk);
            }
            int WhoisCount = WhoisServer.LoadData(false);
            LogMessage(null, "Loaded " + WhoisCount + " Whois records", SessionState.ServerMsg, "", "0.0.0.0");
            // Removing the handler before adding it keeps a single subscription when Start runs
            // again after Stop.
            CountryCodes.ShowMessage -= CountryCodes_ShowMessage;
            CountryCodes.ShowMessage += CountryCodes_ShowMessage;
            CountryCodes.Start();
            Helper.GetDnsSuffix();
            WhoisServer.MySubnet = Helper.ThreeDigitIPAddress(Helper.MyIP4);
            WhoisServer.WhoisCallbackMessage = WhoisMessage;
            // Set before the thread starts and cleared by ListenUDP once its socket is bound;
            // CheckRunningNow skips its probe while Starting is set.
            Starting = true;
            BullShitReplyTestTime = DateTime.Now.AddMinutes(-58.0);
            // The system resolver points here before Running is set, so queries can reach
            // ListenUDP as soon as it binds.
            DNSHelper.SetDns("127.0.0.1");
            Running = true;
            THDns = new Thread(ListenUDP);
            THDns.Priority = ThreadPriority.AboveNormal;
            THDns.Start();
            // Gives ListenUDP 200 ms to bind before the TCP listeners start on loopback, on the
            // LAN address and, when enabled, on port 80 of the block address.
            Thread.Sleep(200);
            L1 = new TCPListen("127.0.0.1", ClientPort, "TCP-Dns", ProcessTCPDns);
            L2 = new TCPListen(Helper.MyIP4, ClientPort, "TCP-Dns", ProcessTCPDns);
            if (RunBlockServer)
            {
                L3 = new TCPListen(RedirectBlockIP, 80, "TCP-Block", ProcessTCPBlock);
            }
            // Waits 2 s before checking each listener's Started flag and logging any that failed.
            Thread.Sleep(2000);
            if (!L1.Started)
            {
                LogMessage(null, L1.ErrorMsg(), SessionState.Error, "", "0.0.0.0");
            }
            if (!L2.Started)
            {
                LogMessage(null, L2.ErrorMsg(), SessionState.Error, "", "0.0.0.0");
            }
            if ((L3 != null) && !L3.Started)
            {
                LogMessage(null, L3.ErrorMsg(), SessionState.Error, "", "0.0.0.0");
            }
            // Running stays true even if a TCP listener failed; the UDP thread clears it when it
            // cannot bind, and then the TCP listeners and the resolver are released again.
            if (Running)
            {
                LogMessage(null, "Started DNS " + Helper.MyIP4 + ":53", SessionState.ServerMsg, Helper.MyIP4, Helper.MyIP4);
                DNSClient.Start();
                Helper.GetMyPublicIPNow();
            }
            else
            {
                LogMessage(null, "Server not started", SessionState.ServerError, "", Helper.MyIP4);
                L1.Stop();
                L2.Stop();
                if (L3 != null) L3.Stop();
                DNSHelper.SetDns("");
            }
            return Running;
        }

        private static void CountryCodes_ShowMessage(string Msg, string IP)
        {
            LogMessage(null, Msg, SessionState.ServerMsg, "Country Codes", IP);
        }

        /// <summary>
        /// Takes the server down; returns false when it is not running. Clearing Running ends the
        /// ListenUDP loop and stops IP4TrySendAndReset from sending, and the system resolver
        /// setting is cleared before the helpers and listeners are stopped.
        /// </summary>
        public static bool Stop()
        {
            if (!Running)
            {
                return false;
            }
            ThreadManager.Stop();
            LogMessage(null, "Server Stopped", SessionState.ServerMsg, "", "0.0.0.0");
            Starting = false;
            Running = false;
            // The system resolver setting is cleared early, before the listeners close.
            DNSHelper.SetDns("");
            DNSClient.Stop();
            WhoisServer.Stop(true);
            ProcessEngine.Clear();
            Thread.Sleep(50);
            if (L1 != null)
            {
                L1.Stop();
            }
            if (L2 != null)
            {
                L2.Stop();
            }
            if (L3 != null)
            {
                L3.Stop();
            }
            // Closing the socket makes a blocked ReceiveFrom in ListenUDP throw; SafeReadRequest
            // then returns 0, and the loop sees Running is false.
            if (IP4receiveSocket != null)
            {
                try
                {
                    IP4receiveSocket.Close();
                }
                catch
                {
                }
            }
            if (THDns != null)
            {
                THDns.Abort();
            }
            if (IP4receiveSocket != null)
            {
                IP4receiveSocket.Close();
            }
            IP4receiveSocket = null;
            return true;
        }

        /// <summary>
        /// Restarts UDP listening after a failed probe or too many threads. It stops managed
        /// threads, logs the reason with the time, aborts the UDP thread and closes its socket
        /// while ignoring errors, then starts a new ListenUDP thread. Running and the TCP listeners
        /// are left as they are.
        /// </summary>
        private static void BumpTheServer(string Msg)
        {
            try
            {
                ThreadManager.Stop();
                LogMessage(null, Msg + " " + DateTime.Now.ToShortTimeString(), SessionState.ServerError, "Will try to restart the server", "0.0.0.0");
                // The old listener loop is ended before its socket is shut; the new thread's
                // ListenUDP creates and binds a fresh socket.
                if (THDns != null) THDns.Abort();
                IP4receiveSocket.Shutdown(SocketShutdown.Both);
                IP4receiveSocket.Close();
            }
            catch
            {
            }
            THDns = new Thread(ListenUDP);
            THDns.Priority = ThreadPriority.AboveNormal;
            THDns.Start();
        }

        /// <summary>
        /// Runs the health check on a new thread and returns true at once, whatever the check
        /// finds.
        /// </summary>
        public static bool CheckRunning()
        {
            Thread thread = new Thread(CheckRunningNow);
            thread.Start();
            return true;
        }
        /// <summary>
        /// Health check that can restore the system resolver setting and restart UDP listening
        /// through BumpTheServer.
        /// </summary>
        public static void CheckRunningNow()
        {
            string dnsAddresses = Helper.GetDnsAddresses();
            if ((ForceOurDNS && (dnsAddresses.Length > 0)) && !dnsAddresses.StartsWith("127.0.0.1"))
            {
                LogMessage(null, "Server IP changed from " + dnsAddresses + " back to 127.0.0.1", SessionState.Error, "Set server back as 127.0.0.1", dnsAddresses);
                DNSHelper.SetDns("127.0.0.1");
            }
            int ThreadCount = ProcessEngine.CurrentProcessThreadCount();
            // More than 55 threads in the process triggers a UDP restart, and the probe below
            // still runs.
            if (ThreadCount > 55)
            {
                BumpTheServer("Threads too hight");
            }
            if (Running && !Starting)
            {
                if (IP4receiveSocket != null)
                {
                    try
                    {
                        string IP = "";
                        // The name varies with the current millisecond, for example
                        // "testingdnsserver.347.com", so repeated probes use different names.
                        // ListenUDP answers such names itself with 127.0.0.2.
                        IPHostEntry hostEntry = Dns.GetHostEntry("testingdnsserver." + DateTime.Now.Millisecond + ".com");
                        foreach (IPAddress address in hostEntry.AddressList)
                        {
                            if (address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                IP = address.ToString();
                                if (IP == "127.0.0.2")
                                {
                                    return;
                                }
                            }
                        }
                        // A wrong address is only logged, and only when the system resolver list
                        // is longer than 3 characters and lacks 127.0.0.1.
                        if ((dnsAddresses.Length > 3) && (dnsAddresses.IndexOf("127.0.0.1") == -1))
                        {
                            LogMessage(null, "testingdnsserver.com returned the wrong IP", SessionState.Error, "IP returned should be 127.0.0.2", IP);
                        }
                    }
                    catch (Exception)
                    {
                        // A failed probe is retried once after 2 s with a .net name; a second
                        // failure restarts UDP listening.
                        try
                        {
                            Thread.Sleep(2000);
                            Dns.GetHostEntry("testingdnsserver." + DateTime.Now.Millisecond + ".net");
                        }
                        catch
                        {
                            BumpTheServer("Restart");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Blocking receive with one retry after 20 ms. It returns 0 when both attempts fail, and
        /// ListenUDP then treats that pass as receiving no packet.
        /// </summary>
        private static int SafeReadRequest(ref byte[] Buf, ref EndPoint RemoteEndPoint)
        {
            int Length = 0;
            try
            {
                Length = IP4receiveSocket.ReceiveFrom(Buf, ref RemoteEndPoint);
            }
            catch (Exception)
            {
                Thread.Sleep(20);
                try
                {
                    Length = IP4receiveSocket.ReceiveFrom(Buf, ref RemoteEndPoint);
                }
                catch (Exception)
                {
                }
            }
            return Length;
        }

        /// <summary>
        /// UDP loop for ClientPort on all interfaces, running until Running is cleared. Self-test
        /// names are answered directly, ignored names get an empty datagram, and every other query
        /// is handed to a new Session.
        /// </summary>
        public static void ListenUDP()
        {
            // Any socket left by an earlier run is closed first, so the new bind does not collide
            // with it.
            if (IP4receiveSocket != null)
            {
                IP4receiveSocket.Close();
            }
            IP4receiveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IP4receiveEndPoint = new IPEndPoint(IPAddress.Parse("0.0.0.0"), ClientPort);
            try
            {
                IP4receiveSocket.Bind(IP4receiveEndPoint);
            }
            catch (Exception)
            {
                // A failed bind clears Running, which makes Start report failure and release its
                // listeners.
                Running = false;
                return;
            }
            IPAddress address = IPAddress.Parse("0.0.0.0");
            // Cleared only after a successful bind, which lets CheckRunningNow start probing.
            Starting = false;
            byte[] Buf = new byte[1024];
            string Domain = "";
            while (Running)
            {
                EndPoint RemoteEndPoint = new IPEndPoint(address, 0);
                int length = SafeReadRequest(ref Buf, ref RemoteEndPoint);
                if (length > 0)
                {
                    // Each datagram gets its own array, so the Session keeps its own bytes while
                    // Buf is reused for the next receive.
                    byte[] Request = new byte[length];
                    Buffer.BlockCopy(Buf, 0, Request, 0, length);
                    // The sender's endpoint is passed along with the raw request.
                    Domain = DNSHelper.GetDomain(Request, RemoteEndPoint);
                    if (Domain.StartsWith("testingdnsserver."))
                    {
                        MemoryStream stream = DNSHelper.MakeHead(Request);
                        byte[] question = DNSHelper.GetQuestion(Domain);
                        stream.Write(question, 0, question.Length);
                        byte[] dnsPackage = DNSHelper.AppendFooter(stream, "127.0.0.2");
                        IP4TrySendAndReset(dnsPackage, RemoteEndPoint, Domain);
                    }
                    else if (((Domain.Length > 0) && (Domain.ToLower() != "isatap")) && (!Domain.ToLower().StartsWith("isatap.") && !Domain.ToLower().StartsWith("wpad.")) && (Domain.ToLower() != "teredo.ipv6.microsoft.com"))
                    {
                        // Same two-slot history update as in AddBadItem, so NeedToChoke sees this
                        // request as the newest.
                        if (Lookup2.Host != Domain)
                        {
                            Lookup Older = Lookup2;
                            Lookup2 = Lookup1;
                            Lookup1 = Older;
                        }
                        Lookup1.Host = Domain;
                        Lookup1.LastUsed = DateTime.Now;
                        new Session(RemoteEndPoint, Request, Domain);
                    }
                    else
                    {
                        // Empty names, isatap and wpad names, and one fixed teredo host get a
                        // zero-length datagram back.
                        IP4TrySendAndReset(new byte[0], RemoteEndPoint, "Error");
                    }
                }
                // A 10 ms pause on every pass caps the loop at about 100 datagrams per second.
                Thread.Sleep(10);
            }
        }

        internal static void IP4TrySendAndReset(byte[] Data, EndPoint EP, string Information)
        {
            if (Running)
            {
                try
                {
                    if (EP.ToString() != "0.0.0.0:53")
                    {
                        IP4receiveSocket.SendTo(Data, EP);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public static bool RedirectToMyPublicIP = false;
        public static bool RunBlockServer = false;
        public static bool ForceOurDNS = true;

        public static bool ShowProcessNames = false;
        public static bool AutoHide = false;
        public static bool UseWhois = false;
        /// <summary>
        /// Counts cache hits in GetCacheLookup; MissCount counts new entries added to the cache.
        /// </summary>
        public static int HitCount = 0;
        /// <summary>
        /// IP to lower-cased machine name; ReStartCache and Clear replace the whole dictionary.
        /// </summary>
        private static Dictionary<string, string> MachineNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static int MissCount = 0;
        public static string LastLookup = "Started";
        /// <summary>
        /// Address that blocked names resolve to, and where the optional HTTP block server listens
        /// on port 80.
        /// </summary>
        public static string RedirectBlockIP = "127.0.0.5";
        public static bool UseTrackingProtection = false;
        public static bool UseTimeSchedules = false;
        /// <summary>
        /// Lower-cased text of NoCache.txt, searched for "host," entries.
        /// </summary>
        internal static string NoCacheList = "";
        /// <summary>
        /// Running key source for GetNewSessions; Clear resets it to 0.
        /// </summary>
        private static int SesssionCount = 0;
        /// <summary>
        /// Host to Lookup; null until the first ReStartCache, which several readers trigger.
        /// </summary>
        private static Dictionary<string, Lookup> CacheLookup = null;
        /// <summary>
        /// Failure count per host or IP, ignoring case.
        /// </summary>
        private static Dictionary<string, int> CacheBadItems = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Pending sessions waiting for GetNewSessions; GetNewSessions and Clear swap in a new
        /// dictionary.
        /// </summary>
        private static Dictionary<int, Session> Sessions = new Dictionary<int, Session>();
        /// <summary>
        /// Address the upstream server gave for the generated test name; an empty value disables
        /// the comparison.
        /// </summary>
        internal static string BullShitReplyIP = "";
        /// <summary>
        /// Starts 58 minutes back, so the first hourly test comes about 2 minutes after startup.
        /// </summary>
        private static DateTime BullShitReplyTestTime = DateTime.Now.AddMinutes(-58.0);
        /// <summary>
        /// Address xxLoadWhoisDetails works on; cleared when that job finishes.
        /// </summary>
        private static string IPWhois = "";
        private static string LastExceptionMessage = "";
        /// <summary>
        /// Flag and lock used together by ReStartCache so that concurrent callers wait for a
        /// rebuild in progress.
        /// </summary>
        private static bool CacheIsStarting = false;
        private static readonly object CacheStartLock = new object();
        private static string LastMsg = "";
        private static bool RefreshHostsRunning = false;
        /// <summary>
        /// One-entry shortcuts for the last host and IP answers, each seeded with a localhost
        /// entry.
        /// </summary>
        private static Lookup LastHostLookup = new Lookup("127.0.0.1", "", "localhost", "", 0, WhoisModes.NA, LookupTypes.Local, "N/A");
        private static Lookup LastIPLookup = new Lookup("127.0.0.1", "", "localhost", "", 0, WhoisModes.NA, LookupTypes.Local, "N/A");
        /// <summary>
        /// Upstream DNS server and port used for forward, reverse and refresh queries.
        /// </summary>
        public static string ServerIP = "8.8.8.8";
        public static string ProxyIP1 = "127.0.0.1";
        public static string ProxyIP2 = "127.0.0.1";
        /// <summary>
        /// True from Start until ListenUDP has bound its socket.
        /// </summary>
        private static bool Starting = false;
        public static bool RedirectAllUDP = false;
        public static int ServerPort = 53;
        /// <summary>
        /// Local port for the UDP socket and both TCP DNS listeners.
        /// </summary>
        public static int ClientPort = 53;
        private static Thread THDns = null;
        private static TCPListen L1 = null;
        private static TCPListen L2 = null;
        private static TCPListen L3 = null;
        public static bool Running = false;
        /// <summary>
        /// Shared by ListenUDP for receiving and by IP4TrySendAndReset for replies.
        /// </summary>
        private static Socket IP4receiveSocket = null;
        private static EndPoint IP4receiveEndPoint = null;
        private static byte[] ReceiveBuffer = null;
        /// <summary>
        /// Two-slot history of recent requests that NeedToChoke reads, both seeded with localhost.
        /// </summary>
        private static Lookup Lookup1 = new Lookup("127.0.0.1", "", "localhost", "", 0, WhoisModes.NA, LookupTypes.Local, "");
        private static Lookup Lookup2 = new Lookup("127.0.0.1", "", "localhost", "", 0, WhoisModes.NA, LookupTypes.Local, "");
        internal static IAsyncResult IP4receiveAsyncResult = null;
        /// <summary>
        /// Starts 200 s in the past, so the 20-second window begins closed.
        /// </summary>
        private static DateTime DateAllowAll20Seconds = DateTime.Now.AddSeconds(-200.0);

        /// <summary>
        /// One cache entry: current and previous IP, host, reverse name, whois details, counters
        /// and time stamps. Entries are updated in place, including from their background
        /// reverse-lookup thread, and are persisted through GetRowData and the DataRow constructor.
        /// </summary>
        public class Lookup
        {
            /// <summary>
            /// Callback for finished reverse and whois work; it is replaced only when a non-null
            /// one is passed to StartReverseLookup.
            /// </summary>
            private Service.DelDoneWork DoneWork;
            public string ErrorMessage = "";
            public string Host = "";
            public string IP1 = "";
            public string IP2 = "";
            public string ReverseLookup = "";
            public string Whois = "";
            public string CountryCode = "";
            public int ASN = 0;
            public WhoisModes Mode = WhoisModes.NA;
            public bool Deleted = false;
            public int Hits = 0;
            public LookupTypes LookupType = LookupTypes.None;
            public DateTime LastUsed = DateTime.Now;
            public DateTime DateAdded = DateTime.Now;
            /// <summary>
            /// Starts a day back, so a new entry is already due for the 6-hour re-resolve in
            /// RefreshHostsNow.
            /// </summary>
            public DateTime LastUpdated = DateTime.Now.AddDays(-1.0);
            private Thread TH = null;

            public Lookup(string ip, string host)
            {
                this.IP1 = ip;
                this.Host = host;
            }

            public Lookup(string ip1, string ip2, string host, string whois, int asn, WhoisModes mode, LookupTypes lookupType, string countryCode)
            {
                this.IP1 = ip1;
                this.IP2 = ip2;
                this.Host = host;
                this.LookupType = lookupType;
                this.CountryCode = countryCode;
                this.Whois = whois;
                this.ASN = asn;
                this.Mode = mode;
            }

            /// <summary>
            /// Reads a row saved by GetRowData. Values pass through strings, so a time loses its
            /// fractional seconds, and Enum.Parse accepts the numeric text stored in the int
            /// columns.
            /// </summary>
            public Lookup(DataRow Row)
            {
                this.IP1 = Row["IP1"].ToString();
                this.IP2 = Row["IP2"].ToString();
                this.Host = Row["Host"].ToString();
                this.ReverseLookup = Row["ReverseLookup"].ToString();
                this.Whois = Row["Whois"].ToString();
                this.DateAdded = DateTime.Parse(Row["DateAdded"].ToString());
                this.LastUsed = DateTime.Parse(Row["LastUsed"].ToString());
                this.LastUpdated = DateTime.Parse(Row["LastUpdated"].ToString());
                this.Hits = int.Parse(Row["Hits"].ToString());
                this.LookupType = (LookupTypes) Enum.Parse(typeof(LookupTypes), Row["LookupType"].ToString());
                this.CountryCode = Row["CC"].ToString();
                this.ASN = int.Parse(Row["ASN"].ToString());
                this.Mode = (WhoisModes) Enum.Parse(typeof(WhoisModes), Row["Mode"].ToString());
            }

            /// <summary>
            /// Fills a row created by the caller's table, which must already have these columns;
            /// the caller adds the row.
            /// </summary>
            public DataRow GetRowData(DataRow Row)
            {
                Row["IP1"] = this.IP1;
                Row["IP2"] = this.IP2;
                Row["Host"] = this.Host;
                Row["ReverseLookup"] = this.ReverseLookup;
                Row["Whois"] = this.Whois;
                Row["DateAdded"] = this.DateAdded;
                Row["LastUsed"] = this.LastUsed;
                Row["LastUpdated"] = this.LastUpdated;
                Row["Hits"] = this.Hits;
                Row["LookupType"] = this.LookupType;
                Row["CC"] = this.CountryCode;
                Row["ASN"] = this.ASN;
                Row["Mode"] = (int) this.Mode;
                return Row;
            }

            public override string ToString()
            {
                return (this.Host + " " + this.IP1);
            }

            /// <summary>
            /// Addresses in the local subdomain get the name "Local" without a query. For others,
            /// the callback is stored when one is given, and a background reverse lookup starts,
            /// but only while the server runs. Abort can stop that thread.
            /// </summary>
            public void StartReverseLookup(Service.DelDoneWork doneWork)
            {
                if (Helper.IsMySubDomain(this.IP1))
                {
                    this.ReverseLookup = "Local";
                }
                else
                {
                    if (doneWork != null)
                    {
                        this.DoneWork = doneWork;
                    }
                    if (Service.Running)
                    {
                        this.TH = ThreadManager.GetThread(this.DoReverseLookupNow, this.Abort, ThreadPriority.BelowNormal, 30, true, "ReverseLookup");
                    }
                }
            }

            /// <summary>
            /// Sets the reverse name from an upstream query. With UseWhois on and a host longer
            /// than 2 characters, a "BAD_" answer is replaced by a non-empty whois name. The result
            /// is reported through DoneWork, and whois data is fetched afterwards on the same
            /// thread.
            /// </summary>
            private void DoReverseLookupNow()
            {
                this.ReverseLookup = GetReverseLookup(this.IP1);
                if ((this.Host.Length > 2) && (Service.UseWhois && this.ReverseLookup.ToUpper().StartsWith("BAD_")))
                {
                    string WhoisName = WhoisServer.ReverseLookup(this.Host, this.IP1);
                    if (WhoisName.Length > 0)
                    {
                        this.ReverseLookup = WhoisName;
                    }
                }
                if ((this.DoneWork != null) && (this.ReverseLookup.Length > 0))
                {
                    this.DoneWork("ReverseLookup", this.ReverseLookup);
                }
                this.DoWhoisNow();
            }

            /// <summary>
            /// Stops this entry's reverse-lookup thread, if one was started.
            /// </summary>
            public void Abort()
            {
                if (this.TH != null)
                {
                    this.TH.Abort();
                }
            }

            /// <summary>
            /// Whois progress callback: a "Whois" value is kept as this entry's whois text, and
            /// every value is passed on to DoneWork when one is set.
            /// </summary>
            public void DoneWorkPassOn(string Name, string Value)
            {
                if (Name == "Whois")
                {
                    this.Whois = Value;
                }
                if (this.DoneWork != null)
                {
                    this.DoneWork(Name, Value);
                }
            }

            /// <summary>
            /// Fetches whois data only when UseWhois is on and the entry has no whois text yet,
            /// then reports any non-empty result.
            /// </summary>
            private void DoWhoisNow()
            {
                if (Service.UseWhois && (this.Whois.Length == 0))
                {
                    WhoJsonItem item = WhoisServer.GetWhois(this.IP1, this.Host, ref this.CountryCode, true, this.DoneWorkPassOn);
                    Service.BindWhoisToLookup(item, this);
                    if ((this.DoneWork != null) && (this.Whois.Length > 0))
                    {
                        this.DoneWork("Whois", this.Whois);
                    }
                }
            }

            /// <summary>
            /// Blocking reverse query through the configured upstream server; returns the answer's
            /// Host.
            /// </summary>
            public static string GetReverseLookup(string IP)
            {
                return Service.SafeGetHost(IP, Service.ServerIP, Service.ServerPort).Host;
            }
        }
    }
}
