/*
 * Maps IPv4 addresses to country codes using a table of integer address ranges stored as
 * Country.xml, plus a CountryNames.xml list that links two-letter codes, three-letter codes and
 * names. GetCountry answers from a cache keyed by the first three octets, then from the range
 * table. On a miss it records that prefix and starts a background thread that asks a web service,
 * then appends a row covering the whole .0–.255 block. All state is static and shared between
 * threads; several table operations lock on the DataTable object. Changes reach disk only through
 * the throttled SaveCountryCodes.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using Common;

public static class CountryCodes
{
    /// <summary>
    /// Set while one thread is inside the web lookup in GetUptodateCountry; other callers
    /// sleep-poll it before taking NewCountryLock.
    /// </summary>
    static bool LoadingNewCountry = false;
    static readonly object NewCountryLock = new object();
    /// <summary>
    /// Counts consecutive failed web lookups. Above 4, GetUptodateCountry returns "" at once. A
    /// success, Clear or Start resets it to 0.
    /// </summary>
    static int LoadNewCountyErrorCount = 0;
    /// <summary>
    /// Caches answers by the "a.b.c." prefix from ThreeDigitIPAddress, so every address in the same
    /// block reuses the first answer without a table query.
    /// </summary>
    static Dictionary<string, string> SubDomains = new Dictionary<string, string>();
    /// <summary>
    /// Comma-led list of prefixes that already have a background lookup, for example
    /// ",10.1.2.,10.9.8.". IsBadCountryCode searches it and AppendNewCountry removes an entry.
    /// </summary>
    public static string BadCountryCode = "";
    public static bool Started = false;
    /// <summary>
    /// Set by every table change and cleared by a save that gets past the throttle, so a skipped
    /// save keeps the changes pending.
    /// </summary>
    static bool Dirty = false;
    /// <summary>
    /// Range table with columns F and T (Int64 inclusive start and end address), C2, C3 and C
    /// (country name). It stays null until LoadCountry runs.
    /// </summary>
    static DataTable DTCountry = null;
    /// <summary>
    /// Tells GetCountry that another caller is loading the table, so it waits 500 ms instead of
    /// starting a second load.
    /// </summary>
    static bool Loading = false;
    public static string MyIP = "";
    public static string CountryCodeUrl = "http://api.wipmania.com/";
    public delegate void DelShowMessage(string Msg, string IP);
    /// <summary>
    /// Raised by AddErrorMessage with a status text and the address it concerns. It is only raised
    /// when a handler is attached.
    /// </summary>
    public static event DelShowMessage ShowMessage;
    public class CountryInfo
    {
        public string C2 = "";
        public string C3 = "";
        public string Country = "";
        /// <summary>
        /// A row with an empty C3 gets C2 plus "X", so "AB" becomes "ABX". This keeps the C3+"2"
        /// key in LoadCountryNames non-empty and distinct.
        /// </summary>
        public CountryInfo(DataRow Row)
        {
            C2 = Row["Code"].ToString();
            C3 = Row["C3"].ToString();
            if (C3.Length == 0) C3 = C2 + "X";
            Country = Row["Country"].ToString();
        }
    }
    /// <summary>
    /// Holds two keys per country, C2+"3" and C3+"2", so one case-insensitive dictionary answers
    /// lookups in both directions. For example "DE3" finds the row whose C3 is looked up, and
    /// "DEU2" finds the row whose C2 is looked up.
    /// </summary>
    static Dictionary<string, CountryInfo> ReverseCodes = null;


    /// <summary>
    /// Drops the range table and both caches, and leaves ReverseCodes empty rather than null so the
    /// next Start reloads the names file. Started is left as it is.
    /// </summary>
    public static void Clear()
    {
        Loading = true;
        DTCountry = null;
        BadCountryCode = "";
        SubDomains = new Dictionary<string, string>();
        ReverseCodes = new Dictionary<string, CountryInfo>(StringComparer.OrdinalIgnoreCase);
        Loading = false;
        LoadNewCountyErrorCount = 0;
    }

    /// <summary>
    /// Loads the range table if needed, then the names, and announces "Country codes loaded" only
    /// on the first call.
    /// </summary>
    public static void Start()
    {
        if (DTCountry == null)
        {
            Loading = true;
            LoadCountry();
        }
        // The names file is read when the lookup has never been built or was emptied by Clear, so
        // calling Start again otherwise keeps the current set.
        if (ReverseCodes == null || ReverseCodes.Count == 0) LoadCountryNames();
        LoadNewCountyErrorCount = 0;
        if (!Started) AddErrorMessage("Country codes loaded", "");
        Started = true;
    }

    /// <summary>
    /// A missing names file gives an empty table and so an empty lookup. Two rows with the same
    /// code make Add throw on the duplicate key.
    /// </summary>
    private static void LoadCountryNames()
    {
        string FileName = Helper.RootPath + "CountryNames.xml";
        DataTable DT = new DataTable("Data");
        if (File.Exists(FileName)) DT.ReadXml(FileName);
        ReverseCodes = new Dictionary<string, CountryInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow R in DT.Rows)
        {
            CountryInfo CI = new CountryInfo(R);
            ReverseCodes.Add(CI.C2 + "3", CI);
            ReverseCodes.Add(CI.C3 + "2", CI);
        }
    }
    /// <summary>
    /// Lower-cases the code first, so "US" and "us" give the same result. Seven common codes and
    /// "xx" are answered without the dictionary; other codes read the C2+"3" entry. ReverseCodes
    /// must already be loaded, because this method does not load it.
    /// </summary>
    public static string CodeToCountryName(string C2)
    {
        C2 = C2.ToLower();
        if (C2.Length == 0) return "";
        if (C2 == "xx") return "Bogon";
        if (C2 == "us") return "United states"; if (C2 == "gb") return "United kingdom"; if (C2 == "cn") return "China";
        if (C2 == "ru") return "Russian federation"; if (C2 == "de") return "Germany"; if (C2 == "fr") return "France";
        if (C2 == "au") return "Australia";
        string Ret = "";
        if (ReverseCodes.ContainsKey(C2 + "3")) Ret = ReverseCodes[C2 + "3"].Country;
        return Ret;
    }
    /// <summary>
    /// Compares names case-insensitively over every entry and returns the first match's C2. Each
    /// country sits under two keys, but both keys point to the same CountryInfo, so the answer is
    /// the same. No match returns "".
    /// </summary>
    public static string CountryNameToCode(string CountryNames)
    {
        CountryNames = CountryNames.ToLower();
        if (ReverseCodes == null) LoadCountryNames();
        foreach (CountryInfo Info in ReverseCodes.Values) if (Info.Country.ToLower() == CountryNames) return Info.C2;
        return "";
    }
    /// <summary>
    /// Input is compared upper-cased against a fixed list. Otherwise it goes through the
    /// dictionary, whose comparer ignores case, so "deu" and "DEU" both resolve. Unknown codes
    /// return "".
    /// </summary>
    public static string ThreeDigitToTwoDigitCountryCode(string ThreeDigitCode)
    {
        if (ThreeDigitCode.Length == 0) return "";
        if (ReverseCodes == null) LoadCountryNames();
        if (ThreeDigitCode.ToUpper() == "USA") return "US";
        if (ThreeDigitCode.ToUpper() == "GBR") return "GB";
        if (ThreeDigitCode.ToUpper() == "FRA") return "FR";
        if (ThreeDigitCode.ToUpper() == "NLD") return "NL";
        if (ThreeDigitCode.ToUpper() == "EUR") return "EU";
        if (ThreeDigitCode.ToUpper() == "DEU") return "DE";
        if (ThreeDigitCode.ToUpper() == "IRL") return "IE";
        if (ThreeDigitCode.ToUpper() == "CAN") return "CA";
        if (ThreeDigitCode.ToUpper() == "RUS") return "RU";
        if (ReverseCodes.ContainsKey(ThreeDigitCode + "2")) return ReverseCodes[ThreeDigitCode + "2"].C2;
        return "";
    }
    /// <summary>
    /// Input longer than two characters is returned unchanged, so an existing three-letter code
    /// passes through as it is. Two-letter input is checked against a fixed list first, then looked
    /// up with the key C2+"3".
    /// </summary>
    public static string TwoDigitToThreeDigitCountryCode(string TwoDigitCode)
    {
        if (TwoDigitCode.Length > 2) return TwoDigitCode;
        if (TwoDigitCode == "") return "";
        if (ReverseCodes == null) LoadCountryNames();
        if (TwoDigitCode.ToUpper() == "AP") return "APP";
        if (TwoDigitCode.ToUpper() == "US") return "USA";
        if (TwoDigitCode.ToUpper() == "GB") return "GBR";
        if (TwoDigitCode.ToUpper() == "FR") return "FRA";
        if (TwoDigitCode.ToUpper() == "NL") return "NLD";
        if (TwoDigitCode.ToUpper() == "EU") return "EUR";
        if (TwoDigitCode.ToUpper() == "JP") return "JPN";
        if (TwoDigitCode.ToUpper() == "DE") return "DEU";
        if (TwoDigitCode.ToUpper() == "IE") return "IRL";
        if (TwoDigitCode.ToUpper() == "CA") return "CAN";
        if (TwoDigitCode.ToUpper() == "RU") return "RUS";
        if (TwoDigitCode.ToUpper() == "A1") return "A11";
        if (TwoDigitCode.ToUpper() == "A2") return "A22";
        if (TwoDigitCode.ToUpper() == "RD") return "RDD";
        if (ReverseCodes.ContainsKey(TwoDigitCode + "3")) return ReverseCodes[TwoDigitCode + "3"].C3;
        if (TwoDigitCode.ToUpper().StartsWith("EU_")) return "EU";
        return "";
    }
    /// <summary>
    /// Fetches a JSON record for the address, over the Tor route when allowed and running, and
    /// retries directly once if that fails. Only a 200 reply that contains a "country_code" key
    /// yields a value; anything else returns "".
    /// </summary>
    public static string GetUpToDateCountryName(string IP, bool CanUseTor)
    {
        bool UseTor = false;
        if (CanUseTor) UseTor = TorTools.TorIsRunning(100);
        string S = "https://dazzlepod.com/ip/" + IP + ".json";
        WebReply WR = WebHelper.GetWebPage(S, "", "", "en-US,en;q=0.8", "", 0, UseTor, "", "", 60, "");
        if (WR.ReturnCode != 200 && UseTor) WR = WebHelper.GetWebPage(S, "", "", "en-US,en;q=0.8", "", 0, false, "", "", 80, "");
        string JSONS = WR.Body;
        if (WR.ReturnCode == 200 && JSONS.ToLower().IndexOf("\"country_code\":") > -1)
        {
            // The text after the key is split on ':'. The first piece is cut at its first comma
            // and stripped of quotes and spaces. A body holding "country_code": "NZ", "x": 1
            // therefore gives NZ.
            JSONS = JSONS.ChopOffBefore("\"country_code\":");
            string[] Bits = JSONS.Split(':');
            string Ret = Bits[0].ChopOffAfter(",").Replace("\"", "").Trim();
            return Ret;
        }
        else
            return "";
    }
    /// <summary>
    /// Looks up the country name for C2 before adding the row; ReverseCodes must be loaded for
    /// codes outside the fixed list.
    /// </summary>
    private static void AppendNewCountryToTable(long IPFrom, long IPTo, string C2, string C3)
    {
        AppendNewCountryToTable(IPFrom, IPTo, CodeToCountryName(C2), C2, C3);
    }
    /// <summary>
    /// Adds one row under the table lock and marks the table dirty. It does not check for overlap
    /// with existing rows.
    /// </summary>
    private static void AppendNewCountryToTable(long IPFrom, long IPTo, string County, string C2, string C3)
    {
        Dirty = true;
        lock (DTCountry)
        {
            DataRow NewRow = DTCountry.NewRow();
            NewRow["F"] = IPFrom;
            NewRow["T"] = IPTo;
            NewRow["C2"] = C2;
            NewRow["C3"] = C3;
            NewRow["C"] = County;
            DTCountry.Rows.Add(NewRow);
        }
    }
    /// <summary>
    /// Merges a new range against rows that enclose the whole of it. If none do, the range is
    /// appended.
    /// </summary>
    public static void xAppendNewCountry(long IPFrom, long IPTo, string C2, string C3, int ASN)
    {
        if (DTCountry == null)
        {
            Loading = true;
            LoadCountry();
        }

        long RangeSize = IPTo - IPFrom;
        DataRow[] R = null;
        long OldFrom, OldTo, OldRangeSize;
        // The condition finds only rows that contain both ends of the new range.
        lock (DTCountry) { R = DTCountry.Select("F<=" + IPFrom + " AND T>= " + IPTo); }

        if (R.Length == 0) AppendNewCountryToTable(IPFrom, IPTo, C2, C3);
        else  if (R.Length == 1)
         {
             OldFrom = long.Parse(R[0]["F"].ToString());
             OldTo = long.Parse(R[0]["T"].ToString());
             OldRangeSize = OldTo - OldFrom;
             string OldC3 = R[0]["C3"].ToString();
             if (RangeSize > OldRangeSize)
             {
                 R[0]["F"] = IPFrom;
                 R[0]["T"] = IPTo;
                 R[0]["C2"] = C2;
                 R[0]["C3"] = C3;
                 R[0]["C"] = CodeToCountryName(C2);
                 R[0]["A"] = ASN;
             }
             else if (OldRangeSize != RangeSize)
             {
                 if (OldFrom < IPFrom) R[0]["T"] = IPFrom - 1; else R[0]["F"] = IPTo + 1;
                 AppendNewCountryToTable(IPFrom, IPTo, C2, C3);
             }
         }
      else
        {
            // With several enclosing rows, an exact match only has its codes replaced. Otherwise
            // the rows are dropped for the new range, unless their summed sizes already reach its
            // size.
            long TotalSizeOfAllOthers = 0;
            foreach (DataRow R1 in R)
            {
                OldFrom = long.Parse(R1["F"].ToString());
                OldTo = long.Parse(R1["T"].ToString());
                OldRangeSize = OldTo - OldFrom;
                TotalSizeOfAllOthers += OldRangeSize;
                if ((OldFrom == IPFrom) && (OldTo == IPTo))
                {
                    //Ones we have are fine the same
                    R1["C2"] = C2;
                    R1["C3"] = C3;
                    R1["C"] = CodeToCountryName(C2);
                    return;
                }
            }
            if (TotalSizeOfAllOthers >= RangeSize) return; // Already better
            lock (DTCountry)
            {
                foreach (DataRow R2 in R) DTCountry.Rows.Remove(R2);
            }
            AppendNewCountryToTable(IPFrom, IPTo, C2, C3);
          }
    }


    public static void AppendNewCountry(string IP, string CountryCode)
    {
        if (DTCountry == null)
        {
            Loading = true;
            LoadCountry();
        }
        if (CountryCode.Length < 2) return;
        long IPLong = IPtoLonger(IP);

        DataRow[] R = null;
        lock (DTCountry) { R = DTCountry.Select("F<=" + IPLong + " AND T>= " + IPLong); }
        if (R.Length > 0) return;// Already got it, should never happen

        string ThreeDigitIP=ThreeDigitIPAddress(IP);
        // Removing the prefix from BadCountryCode lets a later miss in this block start a new
        // background lookup.
        BadCountryCode=BadCountryCode.Replace("," + ThreeDigitIP, "");

        Dirty = true;
        string[] Bits = IP.Split('.');
        string S1 = Bits[0] + "." + Bits[1] + "." + Bits[2] + ".0";
        string S2 = Bits[0] + "." + Bits[1] + "." + Bits[2] + ".255";
        long IPFrom = IPtoLonger(S1);
        long IPTo = IPtoLonger(S2);
        lock (DTCountry)
        {
            DataRow NewRow = DTCountry.NewRow();
            NewRow["F"] = IPFrom;
            NewRow["T"] = IPTo;
            NewRow["C2"] = CountryCode;
            NewRow["C3"] = TwoDigitToThreeDigitCountryCode(CountryCode);
            string Country = CodeToCountryName(CountryCode);
            NewRow["C"] = Country;
            DTCountry.Rows.Add(NewRow);
        }
    }
    /// <summary>
    /// Unless ForceReload is set, it first tries the local answer with reload disabled. Only a web
    /// reply of 2 to 4 characters counts as a code and is stored as a new block row. Anything else,
    /// such as an empty body or a whole error page, counts as a failure.
    /// </summary>
    public static string GetUptodateCountry(string IP, string Host,bool ForceReload,ref bool NeedToSleep,bool LogError)
    {
        NeedToSleep = false;
        if (LoadNewCountyErrorCount > 4) return "";
        if(!ForceReload)
        {
            string ExistingCountry= GetCountry(IP, Host,LogError,true);
            if (ExistingCountry.Length > 0) return ExistingCountry;
        }
        // Lookups are run one at a time: callers poll a flag that is set and cleared under a lock.
        while (LoadingNewCountry) { Thread.Sleep(1000); }
        string Body;
        lock (NewCountryLock)
        {
            // NeedToSleep tells the caller that a network request was actually made, so it can
            // pace later calls.
            NeedToSleep = true;
            LoadingNewCountry = true;
            Body=TalkToServer(IP, true);
            LoadingNewCountry = false;
        }
        if (Body.Length > 1 && Body.Length < 5)
        {
            AppendNewCountry(IP, Body);
            LoadNewCountyErrorCount = 0;
            return Body;
        }
        else
        {
            LoadNewCountyErrorCount++;
            return "";
         }
    }

    /// <summary>
    /// Reads Country.xml with its embedded schema. If the file is absent, it builds the five empty
    /// columns and writes them out with the schema, so later ReadXml calls get Int64 columns. It
    /// replaces DTCountry and clears Loading.
    /// </summary>
    public static DataTable LoadCountry()
    {
        DataTable DT = new DataTable("Data");
        if (File.Exists(FileName))
        {
            DT.ReadXml(FileName);
        }
        else
        {
            DT.Columns.Add(new DataColumn("F", typeof(System.Int64)));
            DT.Columns.Add(new DataColumn("T", typeof(System.Int64)));
            DT.Columns.Add(new DataColumn("C2", typeof(System.String)));
            DT.Columns.Add(new DataColumn("C3", typeof(System.String)));
            DT.Columns.Add(new DataColumn("C", typeof(System.String)));
            DT.WriteXml(FileName, XmlWriteMode.WriteSchema);
        }
        DTCountry = DT;
        Loading = false;
        return DTCountry;
    }

    static public string FileName
    {
        get { return Helper.RootPath + "Country.xml"; }
    }

    static DateTime LastSaveTime = DateTime.MinValue;
    /// <summary>
    /// Also skips the write when nothing changed. AcceptChanges runs before writing, so the file
    /// holds only current rows. An exception is shown through Helper.ShowMessage, and Dirty is
    /// still cleared afterwards.
    /// </summary>
    public static void SaveCountryCodes()
    {
        // Saves happen at most once every 120 seconds. A request inside that window writes nothing
        // and keeps the Dirty flag, so the next request after it saves the changes.
        if ((DateTime.Now - LastSaveTime).TotalSeconds < 120) return;

        if (!Dirty) return;
        LastSaveTime = DateTime.Now;
        lock (DTCountry)
        {
            try
            {
                DTCountry.AcceptChanges();
                DTCountry.WriteXml(FileName, XmlWriteMode.WriteSchema);
            }
            catch (Exception ex)
            {
                Helper.ShowMessage("Error saving country codes '" + FileName + "'" + Environment.NewLine + ex.Message + Environment.NewLine,"Country Codes" ,MessageBoxIcon.Error);
            }
        }
        Dirty = false;
    }
    private static string ThreeDigitIPAddress(string IP)
    {
        string[] Bits = IP.Split('.');
        if (Bits.Length != 4) return "";
        return Bits[0] + "." + Bits[1] + "." + Bits[2]+".";
    }
    private static bool IsBadCountryCode(string IP)
    {
        // Each entry is searched with its leading comma, so "1.2.3." does not match inside
        // ",11.2.3.".
        return (BadCountryCode.IndexOf("," + ThreeDigitIPAddress(IP)) > -1);
    }
    /// <summary>
    /// Rejects text without exactly four dot-separated parts, text longer than 23 characters, or
    /// text with ".com" after position 1. It then drops any ":port" and lets IPAddress.Parse
    /// decide; a parse exception means false.
    /// </summary>
    public static bool IsIPAddress(string Host)
    {
        if (Host.Split('.').Length != 4 || Host.Length > 23 || Host.ToLower().IndexOf(".com") > 1) return false;
        Host = Host.ChopOffAfter(":");
        try
        {
            IPAddress.Parse(Host);
            return true;
        }
        catch { }
        return false;
    }
    /// <summary>
    /// Accepts only lower-case hex digits, ':' and '%', and needs at least one colon. So
    /// "fe80::1%3" is true and "FE80::1" is false.
    /// </summary>
    public static bool IsIpv6IPaddress(string Name)
    {
        if (Name.Length < 2 || Name.IndexOf(":") == -1) return false;
        string IpChars = "%:0123456789abcdef";
        foreach (char C in Name)
        {
            if (IpChars.IndexOf(C.ToString()) == -1) return false;
        }
        return true;
    }
    public static bool IsBroadcastOr127(string IP)
    {
        if (IP.StartsWith("0.0.0.") || IP.StartsWith("127.0.0.") || IP.EndsWith(".255")) return true;
        if (IP == "239.255.255.250") return true;
        if (IP == "192.168.223.1") return true;
        if (IP.StartsWith("224.0.0.")) return true;
        return false;
    }
   
    /// <summary>
    /// Uses the defaults LogError and CanReload both true, so a row with an empty code can trigger
    /// a blocking web lookup.
    /// </summary>
    public static string GetCountry(string IP, string Host)
    {
       return GetCountry(IP, Host, true, true);
    }
    public class CountryItem
    {
        public long FromIP = 0;
        public long ToIP = 0;
        public string C2 = "";
        public string C3 = "";
        public string Country = "";
        public long RangeSize = 0;
        public string IP = "";
        public string IPTo = "";

        public CountryItem(DataRow Row)
        {
            FromIP = (long)Row["F"];
            ToIP = (long)Row["T"];
            C2 = Row["C2"].ToString();
            C3 = Row["C3"].ToString();
            Country = Row["C"].ToString();

            IP = Helper.Long2IP(FromIP);
            IPTo = Helper.Long2IP(ToIP);
            if (!IP.EndsWith(".0"))
            {
                IP =Helper.ThreeDigitIPAddress(IP) + "0";
                FromIP=Helper.IPtoLonger(IP);
                Row["F"] = FromIP;
            }
            if (!IPTo.EndsWith(".255"))
            {
                IPTo = Helper.ThreeDigitIPAddress(IPTo) + "255";
                ToIP=Helper.IPtoLonger(IPTo);
                Row["T"] = ToIP;
            }
            RangeSize = ToIP - FromIP + 1;
        }
        public void Refresh()
        {
            IP = Helper.Long2IP(FromIP);
            IPTo = Helper.Long2IP(ToIP);
            RangeSize = ToIP - FromIP + 1;
        }
        /// <summary>
        /// Builds an unsaved item in which ToIP is FromIP plus rangeSize. RangeSize and IPTo stay
        /// at their defaults until Refresh is called.
        /// </summary>
        public CountryItem(string ip, long rangeSize, string c2)
        {
            IP = ip;
            FromIP = Helper.IPtoLonger(IP);
            ToIP = FromIP + rangeSize;
            C2 = c2;
        }

        public override string ToString()
        {
            return IP + "-" + IPTo + " " + C2;
        }

    }

    static CountryItem LastCountry = new CountryItem("1.2.3.4", 0, "");
    /// <summary>
    /// Finds the row that covers IP and, when C2 is given, overwrites that row's codes with C2.
    /// When no row exists and C2 is empty, it asks the web service.
    /// </summary>
    public static CountryItem GetOrAddCountry(string IP, string Host, long RangeSize, string C2)
    {
        if (DTCountry == null)
        {
            Loading = true;
            LoadCountry();
        }
        long IPLong = IPtoLonger(IP);
        long ToIPLong = IPLong + RangeSize;
        // A cache hit returns the previous item without applying the C2 given in this call.
        if (LastCountry.FromIP <= IPLong && LastCountry.ToIP >= IPLong) return LastCountry;
        CountryItem Info = new CountryItem(IP, RangeSize, C2);
        DataRow[] R = null;
        //Got one already?
        if (DTCountry == null) return Info;
        try
        {
            lock (DTCountry) { R = DTCountry.Select("F<=" + IPLong + " AND T>= " + IPLong); }
        }
        catch {
            return Info;
        }
        if (R.Length > 0)
        {
            Info = new CountryItem(R[0]);
            LastCountry = Info;
            if (Info.C2.Length == 2 && Info.C3.Length == 0)
            {
                Info.C3 = TwoDigitToThreeDigitCountryCode(Info.C2);
                R[0]["C3"] = Info.C3;
                Dirty = true;
            }
            if (Info.C2.Length == 2 && Info.Country.Length == 0)
            {
                Info.Country = CodeToCountryName(Info.C2);
                R[0]["C"] = Info.Country;
                Dirty = true;
            }
            if (C2.Length > 0 && Info.C2.ToLower() != C2.ToLower())
            {
                Info.C2 = C2;
                Info.C3 = TwoDigitToThreeDigitCountryCode(C2);
                Info.Country = CodeToCountryName(C2);
                R[0]["C2"] = Info.C2;
                R[0]["C3"] = Info.C3;
                R[0]["C"] = Info.Country;
                Dirty = true;
            }
            if (Info.IP == IP && Info.RangeSize == RangeSize)
            {
                return Info;
            }
            else if (Info.RangeSize+4 > RangeSize)
            {
                return Info;
            }
            else
            {
                long Total = Info.RangeSize;
                // Looks for rows that cover the end of the requested range. If their total with
                // the first row fits within the request, they are replaced by a single row that
                // covers the whole request.
                DataRow[] R2 = DTCountry.Select("F<=" + ToIPLong + " AND T>= " + ToIPLong);
                // When no row covers the end of the request, the found row is rebuilt from its
                // widened bounds in Info, which stores the .0/.255 alignment.
                if (R2.Length == 0)
                {
                    DTCountry.Rows.Remove(R[0]);
                    AppendNewCountryToTable(Info.FromIP, Info.ToIP, Info.Country, Info.C2, Info.C3);
                }
                else 
                {
                    foreach (DataRow Row in R2)
                    {
                        CountryItem Info2 = new CountryItem(Row);

                        Total += Info2.RangeSize;
                    }
                    if (Total <= RangeSize)
                    {
                        Dirty = true;
                        foreach (DataRow Row in R2) DTCountry.Rows.Remove(Row);
                        DTCountry.Rows.Remove(R[0]);
                        AppendNewCountryToTable(IPLong, ToIPLong, Info.Country, Info.C2, Info.C3);
                    }
                }
                
                return Info;
            }
        }

        else
        {
            // Only a miss with no given code goes to the network. An empty reply returns Info
            // without adding a row.
            if (Info.C2.Length == 0) Info.C2 = TalkToServer(IP, true);
            if (Info.C2.Length > 0)
            {
                Info.C3 = TwoDigitToThreeDigitCountryCode(Info.C2);
                Info.Country = CodeToCountryName(Info.C2);
                AppendNewCountryToTable(Info.FromIP, Info.ToIP, Info.Country, Info.C2, Info.C3);
                return Info;
            }
            else
            {
                return Info;
            }
        }
    }

    /// <summary>
    /// Appends the address directly to CountryCodeUrl. A failed request over Tor is retried once
    /// without it. A body of "xx", an empty body or a non-200 status falls back to
    /// GetUpToDateCountryName.
    /// </summary>
    public static string TalkToServer(string IP, bool CanUseTor)
    {
        bool UseTor = false;
        if (CanUseTor) UseTor = TorTools.TorIsRunning(100);
        string URL = CountryCodeUrl + IP;
        WebReply WebR = WebHelper.GetWebPage(URL, "", "", "en-US,en;q=0.8", "", 0, UseTor, "", "", 80, "");
        if (WebR.ReturnCode != 200 && UseTor) WebR = WebHelper.GetWebPage(URL, "", "", "en-US,en;q=0.8", "", 0, false, "", "", 80, "");
        string S = WebR.Body;
        if (S.ToLower() == "xx" || S.Length == 0 || WebR.ReturnCode!=200)
        {
            S = GetUpToDateCountryName(IP, CanUseTor);
        }
        return S;
    }
    
    
    /// <summary>
    /// Checks run from cheapest to dearest: local and invalid addresses, then the prefix cache,
    /// then the range table. Special answers are "Local", "IPv6" and "Bad IP". Every other failure
    /// returns "".
    /// </summary>
    public static string GetCountry(string IP, string Host, bool LogError, bool CanReload)
    {
        // Strips any ":port" from an IPv4 address before the checks below.
        if (IP.Split(':').Length == 2) IP = IP.ChopOffAfter(":");
        if (IP.StartsWith("192.168.") || Helper.IsLocalMachine(IP)) return "Local";
        if (!(IsIPAddress(IP))) 
        {
            if (IsIpv6IPaddress(IP)) return "IPv6";
            return "Bad IP";
        }
        if (Helper.IsMySubDomain(IP)) return "Local";
      
        string ThreeDigitIP = ThreeDigitIPAddress(IP);
        lock (SubDomains) if (SubDomains.ContainsKey(ThreeDigitIP)) return SubDomains[ThreeDigitIP];
        
        // If a load is already running, it waits once for 500 ms and gives up with "" if the table
        // is still loading.
        if (DTCountry == null)
        {
            if (!Loading)
            {
                Loading = true;
                LoadCountry();
            }
            else
            {
                Thread.Sleep(500); // Wait for table to load if something else is loading it
                if (Loading) return "";
            }
        }
      
        long IPLong = IPtoLonger(IP);

        DataRow[] R = null;
        if (DTCountry == null) return "";
        try
        {
            lock (DTCountry) { R = DTCountry.Select("F<=" + IPLong + " AND T>= " + IPLong); }
        }
        catch
        {
            return "";
        }
        // A C3 of two or more characters is cached for the prefix and returned. A shorter one is
        // looked up on the web only when CanReload is set, then written into the row and reported
        // through ShowMessage.
        if (R.Length > 0)
        {
            bool NeedToSleep = false;
            string Country="";
            try
            {
                Country = R[0]["C3"].ToString();
                
                if (Country.Length > 1) lock (SubDomains) SubDomains.Add(ThreeDigitIP, Country);
                else if (CanReload) //Fix country
                {
                    Country = GetUptodateCountry(IP, Host, true,ref NeedToSleep, LogError);
                    Thread.Sleep(2000);// Just to put a pause in here

                    if (Country.Length > 1)
                    {
                        Dirty = true;
                        R[0]["C2"] = Country;
                        R[0]["C3"] = TwoDigitToThreeDigitCountryCode(Country);
                        R[0]["C"] = CodeToCountryName(Country);
                        AddErrorMessage("Got record and fixed countrycode "+IP+" "+Host, IP);

                    }
                    else AddErrorMessage("Got record but no countrycode " + IP + " " + Host, IP);
                }

            }
            catch { }
            if (Country.Length > 0) return Country;
        }
        // Each prefix starts only one background lookup until AppendNewCountry removes it from the
        // list.
        if (!IsBadCountryCode(IP))
        {
            BadCountryCode = BadCountryCode + "," + ThreeDigitIPAddress(IP);
            GetNewCountryIP(IP, Host);
        }
       return "";
    }
    /// <summary>
    /// Runs the whois query on the calling thread before starting the background lookup.
    /// </summary>
    public static void GetNewCountryIP(string IP, string Host)
    {
        // The thread gets its own target, so a second call before it runs does not replace it.
        string Country = "";
        WhoisServer.GetWhois(IP, Host, ref Country, false);
        Thread T = new Thread(() => GetNewCountryIPNow(IP, Host));
        T.Start(); 
    }
    /// <summary>
    /// Passes ForceReload false, so an answer stored meanwhile by another thread is returned
    /// without a web request. Success also needs Dirty to be set; the prefix is then marked again
    /// and a save is tried, which the 120-second throttle may skip.
    /// </summary>
    public static void GetNewCountryIPNow(string NeedToGetIP, string NeedToGetHost)
    {
        //Try getting it again
        Thread.Sleep(100);
        bool NeedToSleep=false;
        if (LoadNewCountyErrorCount > 4) AddErrorMessage("Country Codes tripped for " + NeedToGetIP + " " + NeedToGetHost, NeedToGetIP);
        else
        {
            string Country = GetUptodateCountry(NeedToGetIP, NeedToGetHost,false,ref NeedToSleep,true);
            if (Country.Length > 0 && Dirty)
            {
                AddErrorMessage("Got Country Code for " + NeedToGetIP + " " + NeedToGetHost, NeedToGetIP);
                BadCountryCode = BadCountryCode + "," + ThreeDigitIPAddress(NeedToGetIP);
                SaveCountryCodes();
            }
            else
                AddErrorMessage("No Country Code for " + NeedToGetIP + " " + NeedToGetHost, NeedToGetIP);
        }
    }
    public static void AddErrorMessage(string Msg, string IP)
    {
        if (ShowMessage != null) ShowMessage(Msg, IP);
    }
    /// <summary>
    /// Deletes Country.xml and refills the table from a CSV file of five quoted fields per line:
    /// start, end, C2, C3 and name. The start and end strings are converted by the DataTable's
    /// Int64 columns. The final save can be skipped by the throttle, but Dirty stays set.
    /// </summary>
    public static void ImportCode()
    {
        File.Delete(FileName);
        LoadCountry();
        DataTable DT = DTCountry;
        using (StreamReader SR = new StreamReader("c:\\ZoneBlock\\ip-to-country2012.csv"))
        {
            Dirty = true;
            while (!SR.EndOfStream)
            {
                string Line = SR.ReadLine();
                string[] Bits = Line.Split(',');
                string IPFrom = Bits[0].Replace("\"", "");
                string IPTo = Bits[1].Replace("\"", "");
                string C2 = Bits[2].Replace("\"", "");
                string C3 = Bits[3].Replace("\"", "");
                string Country = Bits[4].Replace("\"", "");

                DataRow NewRow = DT.NewRow();
                NewRow["F"] = IPFrom;
                NewRow["T"] = IPTo;
                NewRow["C2"] = C2;
                NewRow["C3"] = C3;
                NewRow["C"] = Country;
                DT.Rows.Add(NewRow);
            }
        }
        SaveCountryCodes();
    }
    public static long IPtoLonger(string IP)
    {
        string[] Bits = IP.Split('.');
        long A = Int64.Parse(Bits[0]), B = Int64.Parse(Bits[1]), C = Int64.Parse(Bits[2]), D = Int64.Parse(Bits[3]);
        return A * 256L * 256 * 256 + B * 256 * 256 + C * 256 + D;
    }
    static string Long2IP(Int64 Number)
    {
        long B1 = Number / (256L * 256 * 256) % 256;
        long B2 = Number / (256 * 256) % 256;
        long B3 = Number / (256) % 256;
        long B4 = Number % (256);
        return B1 + "." + B2 + "." + B3 + "." + B4;
    }
}
