/*
 * Builds in-memory lookup tables from a plain-text tracking list and answers whether a host, IP
 * address or URL is blocked, allowed, protected or sent to a redirect proxy. LoadData reads the
 * file that FileName locates (writing a sample first if none exists) and sorts each line by its
 * prefix ("-d ", "+d ", "+p ", "+r ", "- ") into shared static dictionaries. The Is* queries go
 * through RuleResults, which reloads stale data and then checks IP address ranges, the exact host
 * and hosts containing a listed domain, in that order. The Add* and Remove* calls edit the file
 * itself and then reload, so the file is the only lasting store. LoadingData and LoadLock keep
 * queries from reading lists while a load is filling them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;

public static class TrackProtectionList
{
    #region Private methods

    /// <summary>
    /// Keys are the lowercased domain or IP text taken from each rule line; a key may also be a
    /// partial IP such as "10.1".
    /// </summary>
    private static Dictionary<string, TPLDomain> TrackBlock = new Dictionary<string, TPLDomain>();
    private static Dictionary<string, TPLDomain> TrackRedirectProxy = new Dictionary<string, TPLDomain>();
    private static Dictionary<string, TPLDomain> TrackAllow = new Dictionary<string, TPLDomain>();
    private static Dictionary<string, TPLDomain> TrackProtected = new Dictionary<string, TPLDomain>();
    /// <summary>
    /// Keyed by the comma-joined word list, so two "- " lines that produce the same words share one
    /// entry.
    /// </summary>
    private static Dictionary<string, TPLUrl> TrackUrls = new Dictionary<string, TPLUrl>();
    /// <summary>
    /// Starts at type load, so the 30-minute reload in RuleResults first happens 30 minutes after
    /// that unless a load or AddNewRule moves it.
    /// </summary>
    private static DateTime LastLoadTime = DateTime.Now;
    /// <summary>
    /// Set and cleared only inside LoadData while LoadLock is held; other callers read it to decide
    /// whether to wait.
    /// </summary>
    private static bool LoadingData = false;
    private static readonly object LoadLock = new object();
    /// <summary>
    /// Once any attempt to write the sample has been made, later write failures no longer show a
    /// message box.
    /// </summary>
    private static bool CanCopyTPL = false;

    #region Protection List FileName and CreateFileWithSample
    /// <summary>
    /// The getter has side effects: on each read it checks for trackinglist.txt under
    /// Helper.RootPath and writes the sample there if the file is missing. It returns an empty
    /// string when the write fails, and LoadData treats that as "no list".
    /// </summary>
    public static string FileName
    {
        get
        {
            // Sample content that shows the rule forms: a "- " URL word, a "-d" block with a URL
            // word, a "+d" allow with a word and a "+p" protected host.
            string Sample = "Name: Fanboy Tracking List\r\nAddress: http://www.fanboy.co.nz/adblock/ie/fanboy-tracking.tpl\r\n#Make your own list or get a list from the above Url\r\n\r\n";
            Sample += "- -adtracking.\r\n-d google-analytics.com /siteopt.js?\r\n+d about-australia.com /clickheat.js\r\n+p www.Protected-Site.com\r\n";
            
            //Check for trackinglist.txt in the root path
            string FirstAttemptPath = Helper.RootPath.ToLower() + "trackinglist.txt";
            if (!File.Exists(FirstAttemptPath))
            {
                //If it doesn't exist then write the sample file
                try
                {
                    File.WriteAllText(FirstAttemptPath, Sample); //write it to the first guess path
                    CanCopyTPL = true;  //let use copy directly here next time
                    return FirstAttemptPath;
                }
                catch
                {
                    // Only the first failure shows a message box, because CanCopyTPL is set to
                    // true straight after.
                    if (!CanCopyTPL)
                        MessageBox.Show("Cannot access the folder " + FirstAttemptPath, "Tracking Protection List (TPL) Error");
                    FirstAttemptPath = "";
                    CanCopyTPL = true;  //let use copy directly here next time
                    //we should not get an error here unless we do not have write access to our local machine app data
                }
            }
            return FirstAttemptPath;
        }
    }
    /// <summary>
    /// Returns the lowercased folder part of the executable path, which is the text before its last
    /// backslash.
    /// </summary>
    private static string AppPath()
    {
        int i = Application.ExecutablePath.LastIndexOf("\\");
        return Application.ExecutablePath.Substring(0, i).ToLower();
    }
    #endregion

    #region Load and Save Settings

    private static void SaveSetting(string Name, string Value)
    {
        // CreateSubKey opens the HKCU\TrackingProtection key, or creates it if it does not exist,
        // so writing never needs an existence check.
        RegistryKey key = Registry.CurrentUser.CreateSubKey("TrackingProtection");
        key.SetValue(Name, Value);
        key.Close();
    }

    private static string LoadSetting(string Name, string Default)
    {
        RegistryKey key = Registry.CurrentUser.CreateSubKey("TrackingProtection");
        try
        {
            // GetValue returns null for a missing name, so ToString throws and the catch below
            // stores and returns the default.
            return key.GetValue(Name).ToString();
        }
        catch
        {
            SaveSetting(Name, Default);
            return Default;
        }
        finally
        {
            key.Close();
        }
    }
    #endregion

    /// <summary>
    /// The dictionaries are replaced, not cleared, so a RuleResults call that already holds a
    /// reference to an old dictionary keeps reading that complete copy.
    /// </summary>
    public static void Clear()
    {
        TrackAllow = new Dictionary<string, TPLDomain>();
        TrackBlock = new Dictionary<string, TPLDomain>();
        TrackRedirectProxy = new Dictionary<string, TPLDomain>();
        TrackProtected = new Dictionary<string, TPLDomain>();
        TrackUrls = new Dictionary<string, TPLUrl>();
    }

    /// <summary>
    /// A rule counts as found when a line starts with the prefix and a space and contains Host
    /// anywhere in it. Perfect is true only for an exact "prefix host" line. Example: Host
    /// "ads.com" with the line "-d ads.com /x.js" returns true with Perfect false. The file is read
    /// only when Lines is null, so a caller can pass the same array to several checks.
    /// </summary>
    private static bool RuleInFile(string Host, string Digit, ref bool Perfect, ref string[] Lines)
    {
        if (Digit.Length == 0) return false;
        if (Lines == null) Lines = File.ReadAllLines(FileName);
        foreach (string LineText in Lines)
        {
            // Each line is cut at "#" with ChopOffAfter, trimmed and lowercased before the
            // comparison, so Host must already be lowercase.
            string Line = LineText.ChopOffAfter("#").Trim().ToLower();
            if (Line.StartsWith(Digit + " "))
                if (Line.IndexOf(Host) > -1)
                {
                    Perfect = Line == Digit + " " + Host;
                    return true;
                }
        }
        Perfect = false;
        return false;
    }

    /// <summary>
    /// Rewrites the whole file and puts "#" in front of each matching line instead of deleting it.
    /// LoadData skips such lines. Returns true when at least one line was commented out, then
    /// reloads the lists.
    /// </summary>
    private static bool RemoveRule(string Host, string Digit)
    {
        bool Res = false;
        if (Digit.Length == 0) return false;
        Host = Host.ToLower();
        string[] Lines = File.ReadAllLines(FileName);
        Thread.Sleep(200);  //normaly 10 mili sec
        StreamWriter TxtFile = File.CreateText(FileName);
        string Line, RuleText;
        foreach (string LineText in Lines)
        {
            Line = LineText;

            //Remove the start of a line, when checking if it has the Host on the line
            RuleText = LineText.Replace(Digit + " ", "");
            RuleText = RuleText.ChopOffAfter("#").Trim().ToLower();

            //Check this rule matches the Host check before this, the IndexOf tells us if its the same or a subdomain of the blocked host
            if (LineText.ToLower().StartsWith(Digit + " " + Host))
            {
                Line = "#" + Line;    //Comment out code
                Res = true;
            }
            else if (LineText.ToLower().StartsWith(Digit + " "))
            {
                // The remaining rule text is a parent of Host when Host contains it. Example:
                // removing "sub.ads.com" also comments out "-d ads.com". A rule that also carries
                // a URL word, such as "ads.com /x.js", is not contained in Host and stays.
                if (Host.IndexOf(RuleText) > -1)
                {
                    Line = "#" + Line;    //Comment out code
                    Res = true;
                }
            }
            TxtFile.WriteLine(Line);
        }
        TxtFile.Close();
        Thread.Sleep(200);  //normaly 10 mili sec
        LoadData();
        return Res;
    }

    /// <summary>
    /// Clears conflicting prefixes for Host, then appends "DigitAdd Host" with an optional "
    /// (MachineName)". Returns false only when an exact DigitAdd line for Host already exists.
    /// Every check uses the lines read at the start, so lines commented out by an earlier
    /// RemoveRule in this call still look active to later checks.
    /// </summary>
    private static bool AddNewRule(string Host, string MachineName, string DigitAdd, string DigitRemove1, string DigitRemove2, string DigitRemove3)
    {
        // Moving LastLoadTime forward keeps RuleResults from starting its own timed reload while
        // the file is being rewritten.
        LastLoadTime = DateTime.Now;    //trigger anyone who might be reading this now to exit and reload data
        string[] Lines = File.ReadAllLines(FileName); //load this now so we don't have to again
        bool Perfect = false;
        Host = Host.ToLower();
        if (DigitRemove1.Length > 0)
            if (RuleInFile(Host, DigitRemove1, ref Perfect, ref Lines))
                RemoveRule(Host, DigitRemove1);
        if (DigitRemove2.Length > 0)
            if (RuleInFile(Host, DigitRemove2, ref Perfect, ref Lines))
                RemoveRule(Host, DigitRemove2);
        if (DigitRemove3.Length > 0)
            if (RuleInFile(Host, DigitRemove3, ref Perfect, ref Lines))
                RemoveRule(Host, DigitRemove3);

        if (RuleInFile(Host, DigitAdd, ref Perfect, ref Lines))
        {
            // A non-exact match, such as the same host with a URL word or a machine name, is
            // commented out first so only the new line remains for this host.
            if (Perfect)    //We found the Host already in this digit section and its an exact match
                return false;  //Just exit as we are already done
            else            //Its subdomain matches so remove it, and add the new one as its not there already
                RemoveRule(Host, DigitAdd);
        }
        //Write to the file
        StreamWriter TxtFile = File.AppendText(FileName);   //Append to the file
        // The machine name goes in parentheses, which is the form TPLDomain reads back as
        // MachineNames.
        if (MachineName.Trim().Length == 0)                                 //Put it into the file with no machine name
            TxtFile.WriteLine(DigitAdd + " " + Host);
        else
            TxtFile.WriteLine(DigitAdd + " " + Host + " (" + MachineName + ")");
        TxtFile.Close();                                        //Save file
        LoadData();                                             //Force a Load
        return true;
    }
    /// <summary>
    /// One domain entry from a "-d", "+d", "+p" or "+r" line, with optional comma-joined URL words
    /// or a machine list.
    /// </summary>
    private class TPLDomain
    {
        public string Domain = "";
        public string Words = "";
        public string MachineNames = "";
        public int Count = 0;
        public bool Simple = true;
        /// <summary>
        /// Checks are made in this order: machine names, then no words (the whole host matches),
        /// then plain word containment, then wildcard words. ReturnWord is set to whatever caused
        /// the match, for use in messages. When both machine lists are non-empty the result depends
        /// only on the machine name, and the words are ignored.
        /// </summary>
        public bool IsValid(string Url, ref string ReturnWord, string machineName)
        {
            if (MachineNames.Length > 0 && machineName.Length > 0)
            {
                ReturnWord = "Machines=\"" + MachineNames + "\"";
                if (MachineNames.IndexOf(machineName.ToLower()) > -1) return true;
                return false;
            }
            if (Words.Length == 0) return true; //No checks on the URL just the host
            // With words set but no URL there is nothing to match, so IsRedirecProxy, which passes
            // an empty URL, never matches domains that have words.
            if (Url.Length == 0) return false;  //No host just leave
            if (Count == 1)
                if (Url.IndexOf(Words) > -1) //If the first match is fine then return true
                {
                    ReturnWord = Words;
                    return true;
                }
            foreach (string W in Words.Split(','))
            {
                if (Url.IndexOf(W) > -1) //If the first match is fine then return true
                {
                    ReturnWord = W;
                    return true;
                }
            }
            // Simple is false only when some word contains "*", so the wildcard pass below runs
            // only in that case.
            if (Simple) return false;
            foreach (string W in Words.Split(','))
            {
                if (W.IndexOf("*") > -1)
                {
                    // A wildcard word must split into exactly two parts, and both must appear in
                    // the URL in any order. Example: "ad*track" matches "/track?ad=1".
                    string[] WordSplit = W.Split('*');
                    if (WordSplit.Length == 2)
                        if (Url.IndexOf(WordSplit[0]) > -1 && Url.IndexOf(WordSplit[1]) > -1)
                        {
                            ReturnWord = W;
                            return true;
                        }
                }
            }
            return false;
        }
        /// <summary>
        /// Substring(3) drops the three-character prefix and its space. The first space-separated
        /// token is the domain. A second token longer than two characters becomes either the
        /// machine list, when wrapped in parentheses, or the first URL word. Example: "-d
        /// google-analytics.com /siteopt.js?" gives Words "/siteopt.js?" and Count 1. Tokens after
        /// the second are ignored.
        /// </summary>
        public TPLDomain(string Line)
        {
            string Temp = Line.Substring(3);
            string[] Split = Temp.Split(' ');
            Domain = Split[0];
            if (Split.Length > 1)
                if (Split[1].Length > 2)
                {
                    if (Split[1].Trim().StartsWith("(") && Split[1].Trim().EndsWith(")"))
                    {
                        MachineNames = Split[1].Replace("(", "").Replace(")", "").Trim().ToLower();
                    }
                    else
                    {
                        Words = Split[1];
                        Count = 1;
                    }
                }
            if (Words.IndexOf("*") > -1) Simple = false;
        }
        /// <summary>
        /// Merges a later line for the same domain. A new word is added unless it is already a
        /// substring of Words. A bare "-d domain" line empties Words, so the whole domain matches
        /// from then on.
        /// </summary>
        public void AddWord(string Line)
        {
            string Temp = Line.Substring(3);
            string[] Split = Temp.Split(' ');
            if (Split.Length > 1 && Split[1].Length > 2 && Words.IndexOf(Split[1]) == -1)
            {
                Words += "," + Split[1];
                Count++;
                if (Words.IndexOf("*") > -1) Simple = false;
            }
            else if (Split.Length == 1)     //the rule was reset so all words can be blocked
            {
                if (Words.Length > 0)
                    Words = "";
            }
        }
    }
    /// <summary>
    /// A "- " rule that matches any URL containing one word, or two "*"-separated words.
    /// </summary>
    private class TPLUrl
    {
        public string Words = "";
        public int Count = 0;
        public bool IsValid(string Url)
        {
            // Entries with three or more parts fall through to the final false and never match.
            if (Count == 1) return Url.IndexOf(Words) > -1;
            string[] WordSplit = Words.Split(',');
            if (WordSplit.Length == 2)
                if (Url.IndexOf(WordSplit[0]) > -1 && Url.IndexOf(WordSplit[1]) > -1) return true;
            return false;
        }
        public override string ToString()
        {
            // Gives, for example, "2-ad,track" for a two-word entry.
            return Count + "-" + Words;
        }
        public TPLUrl(string Line)
        {
            // Substring(2) drops "- ". Example: "- -adtracking." has no "*", so it becomes one
            // word, "-adtracking.", with Count 1. "- ad*track" becomes Words "ad,track" with Count
            // 2. With "*", parts shorter than two characters are dropped; without it, a word must
            // be longer than two characters or Count stays 0.
            string Temp = Line.Substring(2).Trim();
            string[] Split = Temp.Split('*');
            if (Split.Length == 1)
            {
                if (Split[0].Length > 2)
                {
                    Count = 1;
                    Words = Split[0];
                }
            }
            else
            {
                string Comma = "";
                foreach (string W1 in Split)
                {
                    string W = W1.Trim();
                    if (W.Length > 1)
                    {
                        Count++;
                        Words += Comma + W;
                        Comma = ",";
                    }
                }
            }
        }
    }

    #endregion

    #region Public functions

    #region Add and Remove Rules
    /// <summary>
    /// Add a new block rule to the tracking list.
    /// </summary>
    public static bool AddBlock(string Host, string MachineName)
    {
        // Without a machine name, a block replaces any allow or protect line for the host. With
        // one, nothing is removed, so machine-specific rules sit alongside the host's other rules.
        if (MachineName.Trim().Length == 0)
            return AddNewRule(Host, MachineName, "-d", "+d", "+p", "");
        else
            return AddNewRule(Host, MachineName, "-d", "", "", "");
    }
    public static bool AddAllow(string Host, string MachineName)
    {
        if (MachineName.Trim().Length == 0)
            return AddNewRule(Host, MachineName, "+d", "-d", "+p", "");
        else
            return AddNewRule(Host, MachineName, "+d", "", "", "");
    }
    public static bool AddProtect(string Host, string MachineName)
    {
        if (MachineName.Trim().Length == 0)
            return AddNewRule(Host, MachineName, "+p", "-d", "+d", "");
        else
            return AddNewRule(Host, MachineName, "+p", "", "", "");
    }
    public static bool AddRedirectProxy(string Host, string MachineName)
    {
        // Redirect-proxy rules never remove rules from the other lists.
        return AddNewRule(Host, MachineName, "+r", "", "", "");
    }
    /// <summary>
    /// Each removal comments out the host's lines and any parent-domain lines under that prefix
    /// only.
    /// </summary>
    public static bool RemoveBlock(string Host)
    {
        return RemoveRule(Host, "-d");
    }
    public static bool RemoveAllow(string Host)
    {
        return RemoveRule(Host, "+d");
    }
    public static bool RemoveProtect(string Host)
    {
        return RemoveRule(Host, "+p");
    }
    public static bool RemoveRedirectProxy(string Host)
    {
        return RemoveRule(Host, "+r");
    }
    private static string ShortHostIP(int Digits, string HostIP)
    {
        string[] Host = HostIP.Split('.');
        if (Host.Length != 4) return HostIP;
        string Balance = Host[0] + ".";
        if (Digits > 1) Balance += Host[1];
        if (Digits > 2) Balance += "." + Host[2];
        if (Digits > 3) Balance += "." + Host[3];
        return Balance;

    }

    public static bool IsProtected(string Host, string HostIP, string Url, string MachineName, ref string ProtectedMessage)
    {
        // The lazy first load tests the block list even for protected queries, so a file with no
        // "-d" lines is reloaded on each query.
        if (TrackBlock.Count == 0) LoadData();
        return RuleResults(TrackProtected, Host, HostIP, Url, "Protected ", MachineName, ref ProtectedMessage);
    }
    public static bool IsRedirecProxy(string Host, string HostIP, string MachineName, ref string ProtectedMessage)
    {
        if (TrackBlock.Count == 0) LoadData();
        return RuleResults(TrackRedirectProxy, Host, HostIP, "", "Redirect-Proxy ", MachineName, ref ProtectedMessage);
    }
    public static bool IsAllow(string Host, string HostIP, string Url, string MachineName, ref string ProtectedMessage)
    {
        if (TrackBlock.Count == 0) LoadData();
        return RuleResults(TrackAllow, Host, HostIP, Url, "Allowed ", MachineName, ref ProtectedMessage);
    }


    /// <summary>
    /// Matches in this order and stops at the first hit: the exact IP, the first three octets, the
    /// first two octets, the exact host, then any listed key that appears inside the host.
    /// ReturnMessage describes the match; it is left unchanged when the result is false.
    /// </summary>
    private static bool RuleResults(Dictionary<string, TPLDomain> Track, string Host, string HostIP, string Url, string MsgPrefix, string MachineName, ref string ReturnMessage)
    {
        // After 30 minutes the caller either waits, checking each second, for a load already under
        // way to finish, or runs a load itself.
        if ((DateTime.Now - LastLoadTime).TotalMinutes > 30)
        {
            if (LoadingData)
                while (LoadingData) { Thread.Sleep(1000); }
            else
                LoadData();
        }
        // A load under way is waited for, so its lists are never read while they are filled.
        lock (LoadLock) { }
        Host = Host.ToLower();
        Url = Url.ToLower();

        //We have to have a host IP check
        if ((HostIP.Length > 5) && (Track.ContainsKey(HostIP)))
        {
            ReturnMessage = MsgPrefix + " by IP-Address " + HostIP;
            return true;
        }
        else if ((HostIP.Length > 5) && (Track.ContainsKey(ShortHostIP(3, HostIP))))
        {
            ReturnMessage = MsgPrefix + " by IP-Address " + HostIP + " with range " + ShortHostIP(3, HostIP) + ".X";
            return true;
        }
        else if ((HostIP.Length > 5) && (Track.ContainsKey(ShortHostIP(2, HostIP))))
        {
            ReturnMessage = MsgPrefix + " by IP-Address " + HostIP + " with range " + ShortHostIP(2, HostIP) + ".X.X";
            return true;
        }
        else
        {
            if (Track.ContainsKey(Host))
            {
                //First check for an exact match
                TPLDomain Domain = Track[Host];
                string ReturnWord = "";
                if (Domain.IsValid(Url, ref ReturnWord, MachineName))
                {
                    if (Domain.Words.Length > 0) ReturnMessage = MsgPrefix + " domain with " + ReturnWord;
                    else if (Domain.MachineNames.Length > 0) ReturnMessage = MsgPrefix + " " + ReturnWord + " including SSL";
                    else ReturnMessage = MsgPrefix + Domain.Domain + " domain";
                    return true;
                }
            }
            // An IPv4 address that failed the IP checks is not tested as a substring against
            // domain keys.
            if (Helper.IsIP4Address(Host)) return false; //was not the IP address check
            //Check for a search
            foreach (string Bhost in Track.Keys)
            {
                if (Host.IndexOf(Bhost) > -1)
                {
                    //That will match both www.domain.com and sub.domain.com
                    TPLDomain Domain = Track[Bhost];
                    string ReturnWord = "";
                    if (Domain.IsValid(Url, ref ReturnWord, MachineName))
                    {
                        if (Domain.Words.Length > 0) ReturnMessage = MsgPrefix + " part domain '" + Bhost + "' with " + ReturnWord;
                        else if (Domain.MachineNames.Length > 0) ReturnMessage = MsgPrefix + " part domain '" + Bhost + "' " + ReturnWord;
                        else ReturnMessage = MsgPrefix + " part domain '" + Bhost + "'";
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Domain and IP rules come first. The "- " URL rules are tried only when a URL is given,
    /// against the text Host + "/" + Url.
    /// </summary>
    public static bool IsBlocked(string Host, string HostIP, string Url, string MachineName, ref string BlockMessage)
    {
        if (TrackBlock.Count == 0) LoadData();
        if (RuleResults(TrackBlock, Host, HostIP, Url, "Blocked ", MachineName, ref BlockMessage)) return true;
        if (Url.Length == 0) return false;
        foreach (TPLUrl W in TrackUrls.Values)
        {
            if (W.IsValid(Host + "/" + Url))
            {
                BlockMessage = "Blocked URL with " + W.Words;
                return true;
            }
        }
        return false;
    }

    public static void LoadData()
    {
        // A second caller during a load waits for it to finish and returns without loading again.
        if (LoadingData)
        {
            // Entering and leaving the lock waits for the running load to finish, and the caller
            // then uses its result.
            lock (LoadLock) { }
            return;
        }
        lock (LoadLock)
        {
            LoadingData = true;
            try
            {
                Clear();
                string TPLPath = FileName;
                // With no usable path the lists stay empty and LastLoadTime is not updated.
                if (TPLPath.Length == 0)
                {
                    LoadingData = false;
                    return;
                }
                // Line breaks are turned into "~" before splitting, so a "~" inside a rule also
                // splits that line. Lowercasing here is why queries lowercase Host and Url.
                string[] Lines = File.ReadAllText(TPLPath).Replace(Environment.NewLine, "~").ToLower().Split('~');
                foreach (string Line in Lines)
                {
                    // This skips comments, including rules that RemoveRule commented out.
                    if (Line.StartsWith("#")) continue;
                    #region Check for a domain
                    else if (Line.StartsWith("-d "))
                    {
                        TPLDomain Dom = new TPLDomain(Line);
                        if (!TrackBlock.ContainsKey(Dom.Domain))
                            TrackBlock.Add(Dom.Domain, Dom);
                        else
                        {
                            Dom = TrackBlock[Dom.Domain];
                            Dom.AddWord(Line);
                        }
                    }
                    else if (Line.StartsWith("+d "))
                    {
                        TPLDomain Dom = new TPLDomain(Line);
                        if (!TrackAllow.ContainsKey(Dom.Domain))
                            TrackAllow.Add(Dom.Domain, Dom);
                        else
                        {
                            Dom = TrackAllow[Dom.Domain];
                            Dom.AddWord(Line);
                        }
                    }
                    else if (Line.StartsWith("+p "))
                    {
                        TPLDomain Dom = new TPLDomain(Line);
                        if (!TrackProtected.ContainsKey(Dom.Domain))
                            TrackProtected.Add(Dom.Domain, Dom);
                        else
                        {
                            Dom = TrackProtected[Dom.Domain];
                            Dom.AddWord(Line);
                        }
                    }
                    else if (Line.StartsWith("+r "))
                    {
                        // Repeated "+r" lines for the same domain are ignored, not merged as the
                        // other prefixes are.
                        TPLDomain Dom = new TPLDomain(Line);
                        if (!TrackRedirectProxy.ContainsKey(Dom.Domain))
                            TrackRedirectProxy.Add(Dom.Domain, Dom);
                    }
                    #endregion
                    #region Check for a Url with this word
                    else if (Line.StartsWith("- "))
                    {
                        TPLUrl TUrl = new TPLUrl(Line);
                        // A rule whose words were all too short gives Count 0 and is dropped.
                        if (TUrl.Count > 0)
                            if (!TrackUrls.ContainsKey(TUrl.Words)) TrackUrls.Add(TUrl.Words, TUrl);
                    }
                    #endregion
                }
            }
            finally
            {
                LoadingData = false;
            }
        }
        // Runs after the lock is released; the early return for an empty path skips it.
        LastLoadTime = DateTime.Now;
    }

    #endregion

    #endregion
}
