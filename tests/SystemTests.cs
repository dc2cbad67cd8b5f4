using DnsServer;
using ProcEngine;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace DnsApp.Tests
{
    [Collection("Server")]
    public class SystemTests
    {
        /// <summary>
        /// Only the first line is read.
        /// </summary>
        static string Resolver { get { return File.ReadAllLines(Environment.GetEnvironmentVariable("DNSAPP_RESOLV"))[0]; } }

        [Fact]
        public void HealthCheckGetsItsAnswerAndForceOurDnsPutsTheResolverBack()
        {
            Assert.Equal("nameserver 127.0.0.1", Resolver);
            Service.CheckRunningNow();
            // A healthy server leaves no Restart error row.
            Assert.Null(ServerTests.Row("Restart", SessionState.ServerError));
            // Changes the resolver behind the server's back to see what the health check does.
            File.WriteAllText(Environment.GetEnvironmentVariable("DNSAPP_RESOLV"), "nameserver 192.168.77.1\noptions no-aaaa\n");
            Service.ForceOurDNS = true;
            try
            {
                Service.CheckRunningNow();
            }
            finally
            {
                Service.ForceOurDNS = false;
            }
            Assert.Equal("nameserver 127.0.0.1", Resolver);
            Assert.NotNull(ServerTests.Row("Server IP changed from 192.168.77.1 back to 127.0.0.1", SessionState.Error));
        }

        [Fact]
        public void StopPutsTheResolverBackOnAutomatic()
        {
            Service.Stop();
            Assert.Equal("nameserver 192.168.77.1", Resolver);
            Assert.True(Service.Start());
            TestEnv.CloseMessageBoxes();
            Assert.Equal("nameserver 127.0.0.1", Resolver);
        }

        [Fact]
        public void ProcessColumnNamesTheProcessConnectedToTheRowsIPOrUnknown()
        {
            TcpListener Listener = new TcpListener(IPAddress.Parse("127.0.0.3"), 0);
            Listener.Start();
            using (TcpClient Client = new TcpClient())
            using (FrmDNS F = new FrmDNS())
            {
                Client.Connect(IPAddress.Parse("127.0.0.3"), ((IPEndPoint)Listener.LocalEndpoint).Port);
                ListView L = (ListView)TestEnv.Get(F, "LviewDNS");
                ListViewItem Connected = L.Items.Add(new ListViewItem(new[] { "1", "peer", "127.0.0.3", "", "Done", "1", "", "", "", "", "", "", "", "", "" }));
                ListViewItem Alone = L.Items.Add(new ListViewItem(new[] { "2", "none", "203.0.113.99", "", "Done", "1", "", "", "", "", "", "", "", "", "" }));
                ProcessEngine.LoadNetStatsUsingFile(false, 0);
                var Update = typeof(FrmDNS).GetMethod("UpdateProcessNames", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                for (int i = 0; i < 4; i++) Update.Invoke(F, null);
                // Column 10 holds the process that owns the connection, and a row whose address
                // has no connection reads Unknown.
                Assert.Equal(Process.GetCurrentProcess().ProcessName, Connected.SubItems[10].Text.Trim());
                Assert.Equal("Unknown", Alone.SubItems[10].Text);
            }
            Listener.Stop();
        }

        [Fact]
        public void NetstatLinesGiveTheProcessIdByRemoteAddress()
        {
            var Table = ProcessEngine.ReadNetStat(
                "Active Connections\r\n\r\n  Proto  Local Address          Foreign Address        State           PID\r\n" +
                "  TCP    0.0.0.0:135            0.0.0.0:0              LISTENING       884\r\n" +
                "  TCP    192.168.1.5:50112      203.0.113.10:443       ESTABLISHED     4120\r\n" +
                "  TCP    192.168.1.5:50113      203.0.113.10:80        ESTABLISHED     5000\r\n" +
                "  UDP    0.0.0.0:500            *:*                                    1012\r\n");
            Assert.Equal(4120, Table["203.0.113.10"]);
            Assert.Single(Table);
        }
    }
}
