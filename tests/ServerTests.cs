/*
 * Runs the real server on port 53 against the upstream TestEnv provides and checks forward,
 * reverse, TCP, block-server and cache behaviour over real sockets. ServerFixture starts the
 * server once for the Server collection and stops it when the collection ends, so every class in
 * the collection shares one server, one cache and the same saved files. Ask and Row are the
 * helpers the other classes use: Ask sends a query, and Row polls the sessions the server reports
 * until a matching one appears.
 */
using Common;
using DnsServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace DnsApp.Tests
{
    /// <summary>
    /// The server as Start in the window starts it, with Custom pointing at the upstream stand-in.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public ServerFixture()
        {
            TestEnv.Setup();
            Service.ServerIP = TestEnv.Upstream;
            Service.ServerPort = TestEnv.UpstreamPort;
            // Saved too, since every window that opens loads them into Service.
            Service.SaveSetting("ClientPort", "53");
            Service.SaveSetting("RedirectBlockIP", "127.0.0.2");
            Service.SaveSetting("RunBlockServer", "True");
            Service.ClientPort = 53;
            Service.RedirectBlockIP = "127.0.0.2";
            Service.RunBlockServer = true;
            File.WriteAllText("/mnt/Property.txt", "proxyserver1 10.9.8.7\nproxyserver2 \n");
            Service.ProxyIP1 = Helper.GetProperty("ProxyServer1", "127.0.0.1");
            Service.ProxyIP2 = Helper.GetProperty("ProxyServer2", "");
            // Start must succeed; the message boxes it raises are closed so nothing is left
            // waiting on them.
            Assert.True(Service.Start());
            TestEnv.CloseMessageBoxes();
            Service.ReStartCache(false);
        }

        public void Dispose()
        {
            Service.Stop();
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    [Collection("Server")]
    public class ServerTests
    {
        /// <summary>
        /// Shared by all tests, so Row can still find a session that was collected during an
        /// earlier call.
        /// </summary>
        static List<Session> Seen = new List<Session>();

        public static DNSLookup Ask(string NameOrIP)
        {
            // Two tries, as resolvers make them: the first datagram after a restart can be lost.
            DNSLookup L = DNSClient.DNSLookup(NameOrIP, "127.0.0.1", 53, null, 2, false);
            // The pause gives the server time to finish with the query before a test looks at its
            // sessions.
            Thread.Sleep(300);
            return L;
        }

        /// <summary>
        /// The rows the window would show next, kept across calls.
        /// </summary>
        public static Session Row(string Host, SessionState State)
        {
            TestEnv.WaitFor(() =>
            {
                Seen.AddRange(Service.GetNewSessions().Values);
                // A session matches on either the requested or the answered host, so a reverse
                // lookup can be found by its PTR name.
                return Seen.Any(S => (S.HostRequested == Host || S.HostResponse == Host) && S.State == State);
            }, 5);
            // Returns the newest match, or null if none appeared within 5 seconds.
            return Seen.LastOrDefault(S => (S.HostRequested == Host || S.HostResponse == Host) && S.State == State);
        }

        [Fact]
        public void ForwardLookupAnswersFromUpstreamThenFromCache()
        {
            int Hits = Service.HitCount;
            Assert.Equal("203.0.113.11", Ask("mail.example.com").IP);
            // The second answer comes from the cache: one Done row with Hits at 1, and the global
            // hit count goes up.
            Assert.Equal("203.0.113.11", Ask("mail.example.com").IP);
            Session S = Row("mail.example.com", SessionState.Done);
            Assert.NotNull(S);
            Assert.Equal(1, S.Hits);
            Assert.True(Service.HitCount > Hits);
        }

        [Fact]
        public void UnknownNameGetsNoAddressAndAnErrorRow()
        {
            DNSLookup L = Ask("nothing-here.example.com");
            Assert.Equal("", L.IP);
            Assert.Equal("Name not found", L.ErrorMessage);
            Assert.NotNull(Row("nothing-here.example.com", SessionState.Error));
        }

        [Fact]
        public void AbcNamesGetTheBlockAddress()
        {
            // Names ending in .abc get the block address.
            Assert.Equal("127.0.0.2", Ask("tracker.abc").IP);
        }

        [Fact]
        public void ReverseLookupGetsPtrNameThenCacheAndOwnNamesForLoopback()
        {
            Assert.Equal("ftp.example.net", Ask("198.51.100.9").Host);
            Assert.NotNull(Row("ftp.example.net", SessionState.R_Done));
            Assert.Equal("ftp.example.net", Ask("198.51.100.9").Host);
            // Asking the same address again is answered from the cache, shown by an R_Hit row.
            Assert.NotNull(Row("ftp.example.net", SessionState.R_Hit));
            // A loopback address is answered with this machine's own name.
            Assert.Equal(Environment.MachineName, Ask("127.0.0.1").Host);
        }

        [Fact]
        public void TcpRequestAnswersHtmlLineForNameAndHostForAddress()
        {
            // Port 53 also takes an HTTP-style GET of /name/browser/machine and answers a line
            // starting with <html> followed by the address, or by the host when an address is
            // asked.
            string Reply = TestEnv.Http("127.0.0.1", 53, "GET /news.example.org/browser/kid-pc HTTP/1.1\r\n\r\n");
            Assert.Contains("<html>198.51.100.7/", Reply);
            Reply = TestEnv.Http("127.0.0.1", 53, "GET /203.0.113.10/browser/kid-pc HTTP/1.1\r\n\r\n");
            Assert.Contains("<html>www.example.com/", Reply);
            // The cache keeps the country from the country table, not the whois record's code.
            WhoisServer.AddNewLookup("192.0.2.0", "192.0.2.255", "Exemple Reseau SA", 64502, "FR");
            // Polls until the country table gives FRA for the new range; the cache entry then
            // carries that three-letter code.
            TestEnv.WaitFor(() => CountryCodes.GetCountry("192.0.2.10", "wiki.example.net") == "FRA");
            Assert.Contains("<html>192.0.2.10/", TestEnv.Http("127.0.0.1", 53, "GET /wiki.example.net/browser/kid-pc HTTP/1.1\r\n\r\n"));
            Assert.Equal("FRA", Service.GetCacheLookup("wiki.example.net").CountryCode);
            // This path opens allow-all for 20 seconds; the test then backdates the private start
            // time so later tests run without it.
            Reply = TestEnv.Http("127.0.0.1", 53, "GET /allowallproxyserverfor20seconds HTTP/1.1\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 200 OK", Reply);
            Assert.True(Service.IsAllowFor20Seconds());
            typeof(Service).GetField("DateAllowAll20Seconds", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .SetValue(null, DateTime.Now.AddSeconds(-200));
        }

        [Fact]
        public void OwnAddressesAreMatchedWhole()
        {
            string Mine = Helper.AllMyIps;
            // Set to one address so that a shorter address sharing its prefix can be checked
            // against it.
            Helper.AllMyIps = "198.51.100.70";
            try
            {
                Assert.True(Helper.IsLocalMachine("198.51.100.70"));
                Assert.False(Helper.IsLocalMachine("198.51.100.7"));
                // With a port appended, the shorter address is still not taken as one of ours.
                Assert.False(Helper.IsMyIP("198.51.100.7:53"));
            }
            finally
            {
                Helper.AllMyIps = Mine;
            }
        }

        [Fact]
        public void BlockServerNamesBlockedHostAndPath()
        {
            string Reply = TestEnv.Http("127.0.0.2", 80, "GET /ads/banner.js HTTP/1.1\r\nHost: tracker.example\r\n\r\n");
            Assert.Contains("Blocked&nbsp; tracker.example/ads/banner.js</html>", Reply);
            Assert.Contains(Service.BlockServerName, Reply);
        }

        [Fact]
        public void CacheIsSavedLoadedClearedAndRefreshed()
        {
            Ask("www.example.com");
            Service.SaveDNSTable(false);
            Assert.Contains("www.example.com", File.ReadAllText("/mnt/CacheLookup.xml"));
            Assert.True(File.Exists("/mnt/MachineNames.xml"));
            // Clear(true) also rewrites the saved file without the entry.
            Service.Clear(true);
            Assert.DoesNotContain("www.example.com", File.ReadAllText("/mnt/CacheLookup.xml"));
            Assert.Equal("", Service.GetCacheLookup("www.example.com").IP1);
            Ask("www.example.com");
            Service.SaveDNSTable(false);
            // After a save and a restart, the entry is read back from the file.
            Service.ReStartCache(false);
            Service.Lookup Cached = Service.GetCacheLookup("www.example.com");
            Assert.Equal("203.0.113.10", Cached.IP1);
            // LastUpdated is moved back seven hours, and RefreshHostsNow sets it back to now.
            Cached.LastUpdated = DateTime.Now.AddHours(-7);
            Service.RefreshHostsNow();
            TestEnv.CloseMessageBoxes();
            Assert.True((DateTime.Now - Cached.LastUpdated).TotalMinutes < 1);
        }

        [Fact]
        public void StopFreesThePortsAndStartListensAgain()
        {
            Service.Stop();
            using (Socket U = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // With the UDP port taken (Mono shares ports unless the first socket refuses),
                // Start says so and lets the TCP port go again.
                U.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                U.Bind(new IPEndPoint(IPAddress.Any, 53));
                Assert.False(Service.Start());
                TestEnv.CloseMessageBoxes();
                // Start fails while the UDP port is taken and leaves Running false.
                Assert.False(Service.Running);
            }
            // Binding the TCP port proves the failed Start released it; the pause lets the port
            // free before the real restart.
            TcpListener T = new TcpListener(IPAddress.Loopback, 53);
            T.Start();
            T.Stop();
            Thread.Sleep(1000);
            Assert.True(Service.Start());
            TestEnv.CloseMessageBoxes();
            Assert.Equal("203.0.113.10", Ask("www.example.com").IP);
        }
    }
}
