/*
 * Holds one IP lookup record, filled from a JSON reply, from a .csv DataRow or from explicit
 * values, and can run a whois query over TCP. GetWhois fetches the owner name and net range and
 * turns a CIDR range into "start - end" form. It rejects ranges over 1048577 addresses or ones not
 * containing IP, then stores the range through WhoisServer.AddNewLookup and calls DoneWork. Empty
 * replies raise the shared WhoisServer.ErrorCount, which only a stored range resets, and the
 * server is stopped once that count passes three.
 */
using System;
using System.Linq;

namespace Common
{
    public class WhoJsonItem
    {
        public long IPFrom = 0;
        public long IPTo = 0;
        public WhoisModes Mode = WhoisModes.None;
        public string IP = "";
        public string Host = ""; // gethostname of IP      
        public string Whois = "";
        public string Country = "";
        public string C2 = "";
        public string NetRange = "";
        public Int32 ASN = 0;
        public string City = "";
        public string Geo = "";
        public string PostCode = "";
        public string Region = "";
        /// <summary>
        /// Inclusive count, so IPFrom 10 and IPTo 12 give 3.
        /// </summary>
        public long RangeSize { get { return (IPTo - IPFrom) + 1; } }

        public bool CanUseTor = false;



        public delegate void DelDoneWork(string Name, string Value);
        /// <summary>
        /// Only the first constructor sets this; the other two leave it null, so GetWhois then
        /// skips the callback.
        /// </summary>
        DelDoneWork DoneWork;

        public WhoJsonItem(string ip, string host, string whois, Int32 asn,
            string country, DelDoneWork doneWork, bool canUseTor)
        {

            IP = ip; Host = host; Whois = whois; Country = country; DoneWork = doneWork;
            ASN = asn;
            CanUseTor = canUseTor;

        }

        public override string ToString()
        {
            return IP + " " + Whois;
        }

        /// <summary>
        /// Matches only the first "Name": followed by exactly one space; skipping Name.Length + 3
        /// passes the two quotes and colon, and Trim drops the space. A missing key or a null value
        /// gives "".
        /// </summary>
        string GetJsonValue(string Name, string Json)
        {
            int i = Json.IndexOf("\"" + Name + "\": ");
            if (i > -1)
            {
                Json = Json.Substring(i + Name.Length + 3).Trim();
                if (Json.StartsWith("null")) return "";
                return Json.ChopOffBefore("\"").ChopOffAfter("\"");
            }
            return "";
        }

        public WhoJsonItem(string Json)
        {

            C2 = GetJsonValue("c2", Json);
            Country = GetJsonValue("country", Json);
            // Replace strips every "as" in the lowercased first token, not just the prefix; if
            // TryParse fails, ASN becomes 0.
            string Org = GetJsonValue("org", Json); if (Org.Length > 4) { if (Org.ToLower().StartsWith("as")) { 

                    string AS = Org.ChopOffAfter(" ").ToLower().Replace("as", "");
                Int32.TryParse(AS, out ASN);
                Whois = Org.ChopOffBefore(" "); } }
            IP = GetJsonValue("ip", Json);
            Geo = GetJsonValue("loc", Json);
            Region = GetJsonValue("region", Json);
            City = GetJsonValue("city", Json);
            IPFrom = Helper.IPtoLonger(IP);
            Host = GetJsonValue("hostname", Json);
            
        }

        /// <summary>
        /// long.Parse on F and T and Enum.Parse on M throw on bad cells, so one bad row fails the
        /// whole construction.
        /// </summary>
        public WhoJsonItem(System.Data.DataRow Row) // from .csv file
        {
            string RC = Row["G"].ToString(); // region, city, post code, lat, lon

            string[] MyPartList = RC.Split(',');

            IPFrom = long.Parse(Row["F"].ToString());
            IPTo = long.Parse(Row["T"].ToString());
            IP = Helper.Long2IP(IPFrom);
            NetRange = IP + "-" + Helper.Long2IP(IPTo);
            if (MyPartList.Length > 0) Region=MyPartList[0];
            if (MyPartList.Length > 1) City = MyPartList[1];
            if (MyPartList.Length > 2) PostCode = MyPartList[2];

            // Geo needs both latitude and longitude, so a row with only four parts leaves Geo
            // empty.
            if (MyPartList.Length > 4) Geo = MyPartList[3] + "," + MyPartList[4];


            Host = "";
            Whois = Row["W"].ToString();
            Country = Row["C"].ToString();
            // On a non-numeric ASN, ASN stays 0 and the row's A cell is overwritten with 0.
            try { ASN = int.Parse(Row["A"].ToString()); }
            catch (Exception) { Row["A"] = 0; }
            Mode = (WhoisModes)Enum.Parse(typeof(WhoisModes), Row["M"].ToString() );
          
        }

        public void GetWhois()
        {


            // Records whether Country was known before the query, because GetDataOnTCPPort may
            // fill Country by ref.
            bool HaveCountry=false;


            if (Country.Length > 0) HaveCountry = true;

            

            // Only the 192.168. prefix is skipped; it returns without touching ErrorCount or
            // calling DoneWork.
            if (IP.StartsWith("192.168."))
            {
                // no whois for these

                 WhoisServer.LogMessage("Bad Range " + IP);
                 Whois = "Special use"; return;

            }


            Whois = WhoisServer.GetDataOnTCPPort(IP, ref Country, ref NetRange); // get DATA on IP
            Whois = WhoisServer.CleanName(Whois, 40).Trim(); // get rid of char that won't compress

            if (NetRange.IndexOf("/") > -1)
            {
                int MaskBits = 0; string StringNetRange=""; string[] Parts = NetRange.Replace ("/",".").Trim().Split('.');
                
                if (!int.TryParse (Parts[Parts.Length-1], out MaskBits)) { Whois = "Error"; return; }

                long NumberOfIPsInThisNetmask = Helper.SubNetSize(MaskBits);
                if (NumberOfIPsInThisNetmask == 0) { Whois = "Error"; return; }
                if (Parts.Length == 3) 
                {  
                    StringNetRange = Parts[0]+"."+Parts[1]+ ".0.0";
                }
                else if (Parts.Length == 4) 
                { 
                    StringNetRange = Parts[0]+"."+Parts[1]+ "."+Parts[2]+".0";
                }
                else if (Parts.Length == 5) 
                { 
                    StringNetRange = Parts[0]+"."+Parts[1]+ "."+Parts[2]+"."+Parts[3];
                }

                // This local shadows the IPFrom field, so the field keeps its value.
                long IPFrom = Helper.IPtoLonger(StringNetRange);
                long IPto = IPFrom + NumberOfIPsInThisNetmask - 1; // the last address of the netmask
                // Uses the "start - end" form that the '-' split below expects.
                NetRange = Helper.Long2IP(IPFrom) + " - " + Helper.Long2IP(IPto);

            }




         
                // ErrorCount is shared by all items, so errors from different IPs add up until a
                // stored range resets it.
                if (Whois.Length == 0) 
                { 
                    
                    WhoisServer.ErrorCount++; 
                    if (WhoisServer.ErrorCount > 3) { WhoisServer.LogMessage("Server Tripped"); WhoisServer.Stop(false); } 
                    Whois = "Error"; return; 
                }

                
            // Anything other than exactly one '-' is treated as a bad range.
            string[] Part = NetRange.Split('-');

            // net range... 	

            if (Part.Length != 2 || Whois.Length < 2)
            {

                WhoisServer.LogMessage("Bad Range " + IP);
                Whois = "Error";
            }
            else
            {
                long RangeStart = Helper.IPtoLonger(Part[0].Trim());
                long RangeEnd = Helper.IPtoLonger(Part[1].Trim());
                long IPNumber = Helper.IPtoLonger(IP);   // as long
                long NumberOfIPs = RangeEnd - RangeStart + 1; // number of IPs

                // Ranges of up to 1048577 addresses are accepted.
                if (NumberOfIPs > 1048577)
                {
                    WhoisServer.LogMessage("Range too big (" + NumberOfIPs + ") for " + IP);
                    Whois = "Error";
                    return;

                }

                if (IPNumber < RangeStart || IPNumber > RangeEnd)
                {
                    WhoisServer.LogMessage("IP '" + IP + "' not in range");
                    Whois = "Error";
                    return;
                }
                
                
                // Only a stored range resets the error count; the other error paths leave it as it
                // is.
                WhoisServer.ErrorCount = 0;
                WhoisServer.AddNewLookup(RangeStart, RangeEnd, NumberOfIPs, Whois, ASN,  Mode,  Country,HaveCountry,8);

            
                // Reports only after the range was stored; error paths never call it.
                if (DoneWork!=null) DoneWork("Whois", Whois);

            }

        }
    } // class WhoJsonItem
}
