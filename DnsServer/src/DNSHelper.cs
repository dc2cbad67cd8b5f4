using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using Common;

namespace DnsServer
{
    /// <summary>
    /// DNS messages (RFC 1035) as the server builds them, the tracking-protection rule, the hosts
    /// file and the system's DNS setting.
    /// </summary>
    public static class DNSHelper
    {
        /// <summary>
        /// The question's name, or "" when the request cannot be read.
        /// </summary>
        public static string GetDomain(byte[] Request, EndPoint RemoteEndPoint)
        {
            try
            {
                int Offset = 12;
                if (Request.Length < 17 || Request[5] == 0) return "";
                return DNSClient.ReadName(Request, ref Offset);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// A reply head with the request's ID, one question and one answer.
        /// </summary>
        public static MemoryStream MakeHead(byte[] Request)
        {
            MemoryStream MS = new MemoryStream();
            MS.WriteByte(Request[0]);
            MS.WriteByte(Request[1]);
            MS.WriteByte((byte)(0x80 | (Request[2] & 0x01)));  // response, recursion desired as asked
            MS.WriteByte(0x80);                                 // recursion available, no error
            MS.Write(new byte[] { 0, 1, 0, 1, 0, 0, 0, 0 }, 0, 8);
            return MS;
        }

        /// <summary>
        /// The question for an A record of Host, class IN.
        /// </summary>
        public static byte[] GetQuestion(string Host)
        {
            MemoryStream MS = new MemoryStream();
            DNSClient.WriteName(MS, Host);
            MS.Write(new byte[] { 0, 1, 0, 1 }, 0, 4);
            return MS.ToArray();
        }

        /// <summary>
        /// Appends one A answer for the question's name and returns the whole message.
        /// </summary>
        public static byte[] AppendFooter(MemoryStream MS, string IP)
        {
            byte[] Address = IPAddress.Parse(IP.ChopOffAfter(":")).GetAddressBytes();
            MS.Write(new byte[] { 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4 }, 0, 12);
            MS.Write(Address, 0, 4);
            return MS.ToArray();
        }

        /// <summary>
        /// A full PTR reply to an in-addr.arpa request for IP, naming Host.
        /// </summary>
        public static byte[] MakeFakePtr(string IP, byte[] Request, string Host)
        {
            MemoryStream MS = MakeHead(Request);
            DNSClient.WriteName(MS, DNSClient.ReverseName(IP));
            MS.Write(new byte[] { 0, 12, 0, 1 }, 0, 4);
            MemoryStream Name = new MemoryStream();
            DNSClient.WriteName(Name, Host);
            MS.Write(new byte[] { 0xC0, 12, 0, 12, 0, 1, 0, 0, 0, 60, 0, (byte)Name.Length }, 0, 12);
            Name.WriteTo(MS);
            return MS.ToArray();
        }

        /// <summary>
        /// The tracking-protection rule for a host while protection is on: an allowed host is never
        /// blocked, a blocked one is sent to the block address, and a protected one is redirected
        /// unless DoNotRedirect.
        /// </summary>
        public static Rules GetTPLRule(string Host, string IP, string MachineName, ref string ToolTips, bool DoNotRedirect)
        {
            if (!Service.UseTrackingProtection) return Rules.Off;
            string Message = "";
            Rules Rule = Rules.None;
            if (TrackProtectionList.IsAllow(Host, IP, "", MachineName, ref Message)) Rule = Rules.Allow;
            else if (TrackProtectionList.IsBlocked(Host, IP, "", MachineName, ref Message)) Rule = Rules.Block;
            else if (TrackProtectionList.IsProtected(Host, IP, "", MachineName, ref Message)) Rule = DoNotRedirect ? Rules.Off : Rules.Redirect;
            if (Message.Length > 0) ToolTips = Message;
            return Rule;
        }

        /// <summary>
        /// Reads the system's hosts file into the forced IPs, after clearing them when asked.
        /// </summary>
        public static void LoadHostFileData(bool ClearFirst)
        {
            string FileName = Path.DirectorySeparatorChar == '\\'
                ? Path.Combine(Environment.SystemDirectory, "drivers\\etc\\hosts") : "/etc/hosts";
            if (ClearFirst) ForceIPAddress.Clear();
            try
            {
                foreach (string Line in File.ReadAllLines(FileName))
                {
                    string[] Parts = Line.ChopOffAfter("#").Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (Parts.Length < 2 || !Helper.IsIP4Address(Parts[0])) continue;
                    for (int i = 1; i < Parts.Length; i++) ForceIPAddress.Add(Parts[i], Parts[0]);
                }
            }
            catch (Exception Ex)
            {
                Service.LogMessage(null, "Cannot read " + FileName, SessionState.ServerError, Ex.Message);
            }
        }

        /// <summary>
        /// Points every adapter's DNS at IP with netsh; "" puts them back on automatic.
        /// </summary>
        public static void SetDns(string IP)
        {
            foreach (NetworkInterface Adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                string Args = "interface ip set dns name=\"" + Adapter.Name + "\" " + (IP.Length > 0 ? "static " + IP : "dhcp");
                try
                {
                    ProcessStartInfo Info = new ProcessStartInfo("netsh", Args);
                    Info.UseShellExecute = false;
                    Info.CreateNoWindow = true;
                    using (Process P = Process.Start(Info)) P.WaitForExit(10000);
                }
                catch (Exception Ex)
                {
                    Service.LogMessage(null, "Cannot set DNS to '" + IP + "' on " + Adapter.Name, SessionState.ServerError, Ex.Message);
                }
            }
        }
    }
}
