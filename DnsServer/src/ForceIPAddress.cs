using System;
using System.Collections.Generic;

namespace DnsServer
{
    /// <summary>
    /// Host names with a forced IP, as the hosts file gives them.
    /// </summary>
    public static class ForceIPAddress
    {
        static Dictionary<string, string> IPs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string GetIP(string Host)
        {
            string IP;
            lock (IPs) return IPs.TryGetValue(Host, out IP) ? IP : "";
        }

        internal static void Add(string Host, string IP)
        {
            lock (IPs) IPs[Host] = IP;
        }

        public static void Clear()
        {
            lock (IPs) IPs.Clear();
        }
    }
}
