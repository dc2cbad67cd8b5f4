using System;

namespace Common
{
    public static class WhoisServer
    {
        public static int ErrorCount = 0;
        public static string MySubnet = "";
        public static WhoJsonItem.DelDoneWork WhoisCallbackMessage = null;

        static Exception Missing(string Name) { return new NotImplementedException("issue 5: WhoisServer." + Name); }
        public static int LoadData(bool Reload) { throw Missing("LoadData"); }
        public static WhoJsonItem FindWhois(string IP) { throw Missing("FindWhois"); }
        public static WhoJsonItem GetWhois(string IP, string Host, ref string Country, bool CanAsk) { throw Missing("GetWhois"); }
        public static WhoJsonItem GetWhois(string IP, string Host, ref string Country, bool CanAsk, WhoJsonItem.DelDoneWork DoneWork) { throw Missing("GetWhois"); }
        public static string RefreshWhois(string IP, ref string Country, ref int ASN) { throw Missing("RefreshWhois"); }
        public static int SetMode(string Whois, WhoisModes Mode) { throw Missing("SetMode"); }
        public static void UpdateWhois(string IP, string Whois, int ASN, string Country, WhoisModes Mode) { throw Missing("UpdateWhois"); }
        public static void AddNewLookup(long From, long To, long Size, string Whois, int ASN, WhoisModes Mode, string Country, bool HaveCountry, int Source) { throw Missing("AddNewLookup"); }
        public static void AddNewLookup(string From, string To, string Whois, int ASN, string Country) { throw Missing("AddNewLookup"); }
        public static WhoJsonItem LoadWhoisASNForIP(string IP, bool CanUseTor, WhoJsonItem.DelDoneWork DoneWork) { throw Missing("LoadWhoisASNForIP"); }
        public static int LoadWhoisForASN(int ASN) { throw Missing("LoadWhoisForASN"); }
        public static string ReverseLookup(string Host, string IP) { throw Missing("ReverseLookup"); }
        public static string GetDataOnTCPPort(string IP, ref string Country, ref string NetRange) { throw Missing("GetDataOnTCPPort"); }
        public static string CleanName(string Name, int MaxLength) { throw Missing("CleanName"); }
        public static void LogMessage(string Message) { throw Missing("LogMessage"); }
        public static void Stop(bool Clear) { throw Missing("Stop"); }
    }
}
