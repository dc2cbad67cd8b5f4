/*
 * Keeps a table of IPv4 address ranges with their whois name, country, AS number and mode, loaded
 * on first use from an XML file under the root path and written back after each change. Lookups
 * take the narrowest stored range that holds an address. When that range has no name and asking is
 * allowed, a WhoJsonItem queries the whois service through GetDataOnTCPPort, and if the answer
 * passes its checks it is stored through AddNewLookup. The AS number read from the answer reaches
 * AddNewLookup through a thread-static field, so the query and the save must run on the same
 * thread, query first. More than three empty answers in a row trip the server, and GetWhois then
 * stops asking until Stop(true).
 */
using System;
using System.Data;
using System.IO;

namespace Common
{
    /// <summary>
    /// Whois records by address range (columns F, T, W, C, A, M, G as WhoJsonItem reads them),
    /// kept in Whois.xml under the root path; unknown ranges are asked of the whois service.
    /// </summary>
    public static class WhoisServer
    {
        /// <summary>
        /// Counts empty whois answers in a row. WhoJsonItem.GetWhois raises it and zeroes it when
        /// it saves a range, and Stop also zeroes it.
        /// </summary>
        public static int ErrorCount = 0;
        public static string MySubnet = "";
        public static WhoJsonItem.DelDoneWork WhoisCallbackMessage = null;
        /// <summary>
        /// The host GetDataOnTCPPort connects to. It can be changed before a query.
        /// </summary>
        public static string WhoisHost = "whois.arin.net";
        /// <summary>
        /// Set by Stop(false) and cleared by Stop(true). GetWhois is the only reader, and it skips
        /// asking while this is set.
        /// </summary>
        static bool Tripped = false;
        static DataTable DTWhois = null;
        /// <summary>
        /// The origin AS of the last answer read on this thread, for the record saved after it.
        /// </summary>
        [ThreadStatic] static int LastASN;

        public static string FileName
        {
            get { return Helper.RootPath + "Whois.xml"; }
        }

        public static int LoadData(bool Reload)
        {
            // A loaded table is reused unless Reload is set, so callers can call this before every
            // use.
            if (DTWhois != null && !Reload) return DTWhois.Rows.Count;
            DataTable DT = new DataTable("Data");
            if (File.Exists(FileName)) DT.ReadXml(FileName);
            else
            {
                DT.Columns.Add(new DataColumn("F", typeof(long)));
                DT.Columns.Add(new DataColumn("T", typeof(long)));
                DT.Columns.Add(new DataColumn("W", typeof(string)));
                DT.Columns.Add(new DataColumn("C", typeof(string)));
                DT.Columns.Add(new DataColumn("A", typeof(int)));
                DT.Columns.Add(new DataColumn("M", typeof(string)));
                DT.Columns.Add(new DataColumn("G", typeof(string)));
                // The schema is written with the data, so a later ReadXml gets the same column
                // types back (long F and T, int A).
                DT.WriteXml(FileName, XmlWriteMode.WriteSchema);
            }
            DTWhois = DT;
            return DT.Rows.Count;
        }

        static void Save()
        {
            lock (DTWhois)
            {
                DTWhois.AcceptChanges();
                DTWhois.WriteXml(FileName, XmlWriteMode.WriteSchema);
            }
        }

        /// <summary>
        /// The smallest range holding IP.
        /// </summary>
        static DataRow FindRow(string IP)
        {
            if (DTWhois == null) LoadData(false);
            // Non-IPv4 text gives null, and FindWhois then returns an empty item.
            if (!Helper.IsIP4Address(IP)) return null;
            long IPLong = Helper.IPtoLonger(IP);
            DataRow Best = null;
            lock (DTWhois)
            {
                foreach (DataRow R in DTWhois.Select("F<=" + IPLong + " AND T>=" + IPLong))
                    if (Best == null || (long)R["T"] - (long)R["F"] < (long)Best["T"] - (long)Best["F"]) Best = R;
            }
            return Best;
        }

        public static WhoJsonItem FindWhois(string IP)
        {
            DataRow R = FindRow(IP);
            if (R == null) return new WhoJsonItem(IP, "", "", 0, "", null, false);
            WhoJsonItem W = new WhoJsonItem(R);
            // An item built from a row has IP set to the start of the range, so it is replaced
            // with the address asked for.
            W.IP = IP;
            return W;
        }

        public static WhoJsonItem GetWhois(string IP, string Host, ref string Country, bool CanAsk)
        {
            return GetWhois(IP, Host, ref Country, CanAsk, null);
        }

        /// <summary>
        /// Answers from the records; when CanAsk, an unknown range is asked of the whois service.
        /// The country is written when one is found.
        /// </summary>
        public static WhoJsonItem GetWhois(string IP, string Host, ref string Country, bool CanAsk, WhoJsonItem.DelDoneWork DoneWork)
        {
            WhoJsonItem W = FindWhois(IP);
            W.Host = Host;
            // An empty Whois means no named record. The service is asked only for a routable IPv4
            // address, while the server is not tripped.
            if (W.Whois.Length == 0 && CanAsk && !Tripped && Helper.IsIP4Address(IP) && !Helper.IsLocalMachine(IP))
            {
                W = new WhoJsonItem(IP, Host, "", 0, Country, DoneWork, false);
                W.GetWhois();
                // On a failed or private lookup the new item is returned at once, and the caller's
                // Country is left unchanged.
                if (W.Whois == "Error" || W.Whois == "Special use") return W;
                // The item's ASN is still 0, because AddNewLookup took the AS from LastASN, so it
                // is read back from the saved row.
                W.ASN = FindWhois(IP).ASN;
            }
            // An empty country never clears the caller's value.
            if (W.Country.Length > 0) Country = W.Country;
            return W;
        }

        /// <summary>
        /// Asks the whois service again for IP and returns the whois name.
        /// </summary>
        public static string RefreshWhois(string IP, ref string Country, ref int ASN)
        {
            WhoJsonItem W = new WhoJsonItem(IP, "", "", 0, Country, null, false);
            W.GetWhois();
            WhoJsonItem Saved = FindWhois(IP);
            // Caller values are updated from the stored record only when it has a name and the new
            // answer was not an error.
            if (Saved.Whois.Length > 0 && W.Whois != "Error")
            {
                ASN = Saved.ASN;
                if (Saved.Country.Length > 0) Country = Saved.Country;
            }
            return W.Whois;
        }

        public static int SetMode(string Whois, WhoisModes Mode)
        {
            if (DTWhois == null) LoadData(false);
            int Count = 0;
            lock (DTWhois)
            {
                foreach (DataRow R in DTWhois.Rows)
                {
                    // Names are compared without case, and every matching row is changed.
                    if (R["W"].ToString().ToLower() != Whois.ToLower()) continue;
                    R["M"] = Mode.ToString();
                    Count++;
                }
            }
            // The file is written only when at least one row changed.
            if (Count > 0) Save();
            return Count;
        }

        public static void UpdateWhois(string IP, string Whois, int ASN, string Country, WhoisModes Mode)
        {
            DataRow R = FindRow(IP);
            if (R == null) return;
            lock (DTWhois)
            {
                R["W"] = Whois;
                R["A"] = ASN;
                R["C"] = Country;
                R["M"] = Mode.ToString();
            }
            Save();
        }

        public static void AddNewLookup(long From, long To, long Size, string Whois, int ASN, WhoisModes Mode, string Country, bool HaveCountry, int Source)
        {
            if (DTWhois == null) LoadData(false);
            // An ASN of 0 takes the AS read by the last GetDataOnTCPPort call on this thread.
            if (ASN == 0) ASN = LastASN;
            lock (DTWhois)
            {
                // A row with the same F and T is overwritten in place, so repeated lookups of one
                // range add no duplicates. G is cleared either way.
                DataRow[] Same = DTWhois.Select("F=" + From + " AND T=" + To);
                DataRow R = Same.Length > 0 ? Same[0] : DTWhois.NewRow();
                R["F"] = From;
                R["T"] = To;
                R["W"] = Whois;
                R["C"] = Country;
                R["A"] = ASN;
                R["M"] = Mode.ToString();
                R["G"] = "";
                if (Same.Length == 0) DTWhois.Rows.Add(R);
            }
            Save();
        }

        public static void AddNewLookup(string From, string To, string Whois, int ASN, string Country)
        {
            long F = Helper.IPtoLonger(From), T = Helper.IPtoLonger(To);
            AddNewLookup(F, T, T - F + 1, Whois, ASN, WhoisModes.NA, Country, Country.Length > 0, 0);
        }

        public static WhoJsonItem LoadWhoisASNForIP(string IP, bool CanAsk, WhoJsonItem.DelDoneWork DoneWork)
        {
            string Country = "";
            return GetWhois(IP, "", ref Country, CanAsk, DoneWork);
        }

        /// <summary>
        /// How many address ranges the records hold for ASN.
        /// </summary>
        public static int LoadWhoisForASN(int ASN)
        {
            if (DTWhois == null) LoadData(false);
            // The count of rows whose A column equals ASN; 0 when there are none.
            lock (DTWhois) return DTWhois.Select("A=" + ASN).Length;
        }

        /// <summary>
        /// A name for IP from its whois record, or "".
        /// </summary>
        public static string ReverseLookup(string Host, string IP)
        {
            WhoJsonItem W = FindWhois(IP);
            return W.Whois.Length > 0 ? "Whois-" + W.Whois : "";
        }

        /// <summary>
        /// Asks the whois service on TCP 43 about IP: returns the network's name, and writes its
        /// range and country.
        /// </summary>
        public static string GetDataOnTCPPort(string IP, ref string Country, ref string NetRange)
        {
            string Name = "";
            // Reset on each call, so an answer with no origin line never passes on an earlier AS.
            LastASN = 0;
            foreach (string Line in Helper.GetDataOnTCPPort(WhoisHost, IP, 43).Split('\n'))
            {
                string Key = Line.ChopOffAfter(":").Trim().ToLower();
                string Value = Line.ChopOffBefore(":").Trim();
                if (Line.IndexOf(":") == -1 || Value.Length == 0) continue;
                // An explicit range always wins. A CIDR or route fills NetRange only while it is
                // still empty.
                if (Key == "netrange" || Key == "inetnum") NetRange = Value;
                else if ((Key == "cidr" || Key == "route") && NetRange.Length == 0) NetRange = Value;
                else if (Key == "orgname" || Key == "org-name" || (Key == "netname" && Name.Length == 0)) Name = Value;
                else if (Key == "country") Country = Value.ToUpper();
                else if (Key == "originas" || Key == "origin") int.TryParse(Value.ToUpper().Replace("AS", ""), out LastASN);
            }
            return Name;
        }

        /// <summary>
        /// Keeps letters, digits and plain punctuation, cut to MaxLength.
        /// </summary>
        public static string CleanName(string Name, int MaxLength)
        {
            System.Text.StringBuilder Clean = new System.Text.StringBuilder();
            foreach (char C in Name)
                if (char.IsLetterOrDigit(C) || " .,-_&()'".IndexOf(C) > -1) Clean.Append(C);
            string S = Clean.ToString();
            // The length limit applies after filtering, so removed characters do not count toward
            // MaxLength.
            return S.Length > MaxLength ? S.Substring(0, MaxLength) : S;
        }

        public static void LogMessage(string Message)
        {
            // The delegate is copied first, so clearing the field between the null check and the
            // call cannot cause a null call.
            WhoJsonItem.DelDoneWork Callback = WhoisCallbackMessage;
            if (Callback != null) Callback("Whois", Message);
        }

        /// <summary>
        /// Stop(false) trips the server so nothing more is asked; Stop(true) clears the trip and
        /// the error count.
        /// </summary>
        public static void Stop(bool Reset)
        {
            Tripped = !Reset;
            // The count is cleared in both cases, so after a reset the streak starts again from
            // zero.
            ErrorCount = 0;
        }
    }
}
