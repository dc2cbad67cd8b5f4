/*
 * Keeps a table from remote IP to the ID of the local process connected to it, built by running
 * netstat -ano and parsing its lines. LoadNetStats and LoadNetStatsUsingFile refresh it at most
 * once per FreshSeconds and skip a load while one is running. The load runs on the caller's thread
 * or on a background one, and the new table replaces the old one whole. GetLocalProcessNameByIP
 * then looks an IP up and asks the system for that process's name. Clear empties the table and
 * makes the next load run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ProcEngine
{
    /// <summary>
    /// Maps a remote IP to the local process holding a connection to it, from "netstat -ano".
    /// </summary>
    public static class ProcessEngine
    {
        /// <summary>
        /// Key is the foreign address without its port; the value is the owning PID.
        /// </summary>
        static Dictionary<string, int> ProcessByIP = new Dictionary<string, int>();
        /// <summary>
        /// MinValue makes the next Load run whatever FreshSeconds is.
        /// </summary>
        static DateTime LoadedTime = DateTime.MinValue;
        /// <summary>
        /// Set before a load starts and reset when it ends, whether it succeeded or not.
        /// </summary>
        static bool Loading = false;

        public static void Clear()
        {
            lock (ProcessByIP) ProcessByIP.Clear();
            LoadedTime = DateTime.MinValue;
        }

        public static int CurrentProcessThreadCount()
        {
            // Counts the threads of this program's own process.
            return Process.GetCurrentProcess().Threads.Count;
        }

        public static string GetLocalProcessNameByIP(string IP)
        {
            int PID;
            lock (ProcessByIP)
            {
                // The key is cut at ':' the same way ReadNetStat cuts its keys, so a caller may
                // pass an address with a port.
                if (!ProcessByIP.TryGetValue(IP.ChopOffAfter(":"), out PID)) return "";
            }
            try
            {
                return Process.GetProcessById(PID).ProcessName;
            }
            catch (Exception)
            {
                // The process may have exited since netstat ran, which also gives "".
                return "";
            }
        }

        /// <summary>
        /// Reloads the table when it is older than FreshSeconds, on a thread of its own when asked.
        /// </summary>
        public static void LoadNetStats(bool InBackground, int FreshSeconds)
        {
            Load(InBackground, FreshSeconds, false);
        }

        /// <summary>
        /// As LoadNetStats, with netstat's output passed through a file under the root path.
        /// </summary>
        public static void LoadNetStatsUsingFile(bool InBackground, int FreshSeconds)
        {
            Load(InBackground, FreshSeconds, true);
        }

        static void Load(bool InBackground, int FreshSeconds, bool UseFile)
        {
            // For example, with FreshSeconds 30 and the last load 10 seconds ago, this returns
            // without work.
            if (Loading || (DateTime.Now - LoadedTime).TotalSeconds < FreshSeconds) return;
            Loading = true;
            if (!InBackground) { LoadNow(UseFile); return; }
            Thread TH = new Thread(() => LoadNow(UseFile));
            TH.IsBackground = true;
            TH.Start();
        }

        static void LoadNow(bool UseFile)
        {
            try
            {
                ProcessStartInfo Info = new ProcessStartInfo("netstat", "-ano");
                Info.UseShellExecute = false;
                Info.RedirectStandardOutput = true;
                Info.CreateNoWindow = true;
                string Output;
                using (Process P = Process.Start(Info))
                {
                    // Reading all the output before WaitForExit keeps netstat from blocking on a
                    // full pipe.
                    Output = P.StandardOutput.ReadToEnd();
                    P.WaitForExit();
                }
                if (UseFile)
                {
                    // The output is written to netstat.txt under Helper.RootPath and read back
                    // before parsing.
                    string FileName = Helper.RootPath + "netstat.txt";
                    File.WriteAllText(FileName, Output);
                    Output = File.ReadAllText(FileName);
                }
                Dictionary<string, int> Table = ReadNetStat(Output);
                // Readers see either the old table or the new one, never a half-built one.
                lock (ProcessByIP) ProcessByIP = Table;
                // Set only on success, so after a failure the next Load tries again at once.
                LoadedTime = DateTime.Now;
            }
            catch (Exception)
            {
            }
            Loading = false;
        }

        /// <summary>
        /// Reads the TCP and UDP lines: "Proto Local Foreign [State] PID"; the foreign address
        /// without its port is the key.
        /// </summary>
        public static Dictionary<string, int> ReadNetStat(string Output)
        {
            Dictionary<string, int> Table = new Dictionary<string, int>();
            foreach (string Line in Output.Split('\n'))
            {
                // Because '\r' is a separator here, lines ending in "\r\n" parse the same as lines
                // ending in '\n'.
                string[] Parts = Line.Split(new char[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                int PID;
                // Header lines and other text are skipped; TCP lines have five fields, while UDP
                // lines have four and no state.
                if (Parts.Length < 4 || (Parts[0] != "TCP" && Parts[0] != "UDP")) continue;
                // The PID is the last field; lines with PID 0 are skipped.
                if (!int.TryParse(Parts[Parts.Length - 1], out PID) || PID == 0) continue;
                string IP = Parts[2].ChopOffAfter(":");
                if (IP == "*" || IP == "0.0.0.0" || Table.ContainsKey(IP)) continue;
                Table.Add(IP, PID);
            }
            return Table;
        }
    }
}
