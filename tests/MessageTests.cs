/*
 * Checks the DNS message helpers byte by byte, the thread manager's time limits, and how the
 * client handles a reply that arrives after it has stopped waiting. The class belongs to the
 * Server collection, so its tests never run in parallel with the others that share the running
 * server.
 */
using Common;
using DnsServer;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace DnsApp.Tests
{
    [Collection("Server")]
    public class MessageTests
    {
        /// <summary>
        /// Builds a request from a fixed 12-byte header followed by the encoded question; its first
        /// two bytes are what the reply must copy.
        /// </summary>
        static byte[] Query(string Name)
        {
            MemoryStream MS = new MemoryStream();
            MS.Write(new byte[] { 0xAB, 0xCD, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 12);
            byte[] Q = DNSHelper.GetQuestion(Name);
            MS.Write(Q, 0, Q.Length);
            return MS.ToArray();
        }

        [Fact]
        public void RepliesCopyTheIdAndCarryTheAnswer()
        {
            byte[] Request = Query("www.example.com");
            Assert.Equal("www.example.com", DNSHelper.GetDomain(Request, null));
            Assert.Equal("", DNSHelper.GetDomain(new byte[] { 1, 2, 3 }, null));
            MemoryStream MS = DNSHelper.MakeHead(Request);
            byte[] Q = DNSHelper.GetQuestion("www.example.com");
            MS.Write(Q, 0, Q.Length);
            byte[] Reply = DNSHelper.AppendFooter(MS, "203.0.113.10");
            // The reply begins with the request's first two bytes, and the answer address fills
            // its last four bytes.
            Assert.Equal(new byte[] { 0xAB, 0xCD, 0x81, 0x80, 0, 1, 0, 1 }, new ArraySegment<byte>(Reply, 0, 8));
            Assert.Equal(new byte[] { 203, 0, 113, 10 }, new ArraySegment<byte>(Reply, Reply.Length - 4, 4));
            byte[] Ptr = DNSHelper.MakeFakePtr("203.0.113.10", Request, "host.example.com");
            // The PTR question name starts right after the 12-byte header.
            int Offset = 12;
            Assert.Equal("10.113.0.203.in-addr.arpa", DNSClient.ReadName(Ptr, ref Offset));
            // Skips the 4 bytes after the question name and the 12 fixed bytes of the answer
            // record to reach the target name.
            Offset += 4 + 12;
            Assert.Equal("host.example.com", DNSClient.ReadName(Ptr, ref Offset));
        }

        [Fact]
        public void ThreadsPastTheirTimeEndThroughTheirAbortCallback()
        {
            bool Aborted = false;
            // The body sleeps well past its limit of 1, so the manager ends it through the abort
            // callback.
            Thread TH = ThreadManager.GetThread(() => Thread.Sleep(10000), () => Aborted = true, ThreadPriority.Normal, 1, true, "Slow");
            Assert.True(TH.IsBackground);
            TestEnv.WaitFor(() => Aborted, 5);
            Assert.True(Aborted);
            Thread Other = ThreadManager.GetThread(() => Thread.Sleep(10000), ThreadPriority.Normal, 60, true, "Other");
            // Stop also ends a thread still inside its limit; Join returning within 2 seconds
            // shows it ended.
            ThreadManager.Stop();
            Assert.True(Other.Join(2000));
        }

        [Fact]
        public void ClientTimesOutThenHandsTheLateReplyOn()
        {
            using (UdpClient Slow = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int Port = ((IPEndPoint)Slow.Client.LocalEndPoint).Port;
                string Late = "";
                new Thread(() =>
                {
                    IPEndPoint From = null;
                    byte[] Request = Slow.Receive(ref From);
                    // Sleeps three times the client's wait, so the reply lands after the lookup
                    // has given up.
                    Thread.Sleep(DNSClient.WaitMilliseconds * 3);
                    MemoryStream MS = DNSHelper.MakeHead(Request);
                    byte[] Q = DNSHelper.GetQuestion("late.example.com");
                    MS.Write(Q, 0, Q.Length);
                    byte[] Reply = DNSHelper.AppendFooter(MS, "198.51.100.50");
                    Slow.Send(Reply, Reply.Length, From);
                }).Start();
                // The lookup returns empty at once, and the callback later receives the late
                // address and host.
                DNSLookup L = DNSClient.DNSLookup("late.example.com", "127.0.0.1", Port, (IP, Host, R, Reverse) => Late = IP + " " + Host, 1, true);
                Assert.Equal("", L.IP);
                Assert.StartsWith("No reply", L.ErrorMessage);
                TestEnv.WaitFor(() => Late.Length > 0);
                Assert.Equal("198.51.100.50 late.example.com", Late);
            }
        }
    }
}
