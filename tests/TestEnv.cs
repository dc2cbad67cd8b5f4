using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DnsApp.Tests
{
    /// <summary>
    /// The tests run inside stubs/run: the root path is the run's own /mnt/, dnsmasq answers on
    /// 127.0.0.1:5353 from stubs/upstream-hosts and the outside stand-ins are on loopback.
    /// </summary>
    static class TestEnv
    {
        public const string Upstream = "127.0.0.1";
        public const int UpstreamPort = 5353;
        public static string Run = Environment.GetEnvironmentVariable("DNSAPP_RUN") ?? "";

        static TestEnv()
        {
            Assert.True(Run.Length > 0, "run the tests through stubs/run -- dotnet test");
            Environment.CurrentDirectory = "/mnt/bin";
            Helper.MainProgramName = "DNSApp";
        }

        public static void Setup()
        {
            Assert.Equal("/mnt/", Helper.RootPath);
        }

        /// <summary>
        /// Start shows, on a thread of its own, that the firewall (Windows only) could not be
        /// opened; the box is closed so that it shares the display with no test's window.
        /// </summary>
        public static void CloseMessageBoxes()
        {
            Func<System.Windows.Forms.Form[]> Boxes = () => System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>()
                .Where(F => F.GetType().Name.Contains("MessageBox")).ToArray();
            WaitFor(() => Boxes().Length > 0, 5);
            foreach (System.Windows.Forms.Form F in Boxes()) F.Invoke(new Action(F.Close));
        }

        public static object Get(object O, string Name)
        {
            return O.GetType().GetField(Name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(O);
        }

        public static void Call(object O, string Name)
        {
            O.GetType().GetMethod(Name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(O, new object[] { null, EventArgs.Empty });
        }

        public static void WaitFor(Func<bool> Done, int Seconds = 10)
        {
            DateTime End = DateTime.Now.AddSeconds(Seconds);
            while (!Done() && DateTime.Now < End) Thread.Sleep(100);
        }

        /// <summary>
        /// An HTTP-style exchange on TCP, as a browser helper or block-page visitor makes it.
        /// </summary>
        public static string Http(string IP, int Port, string Request)
        {
            using (TcpClient C = new TcpClient(IP, Port))
            {
                byte[] B = Encoding.ASCII.GetBytes(Request);
                C.GetStream().Write(B, 0, B.Length);
                return new StreamReader(C.GetStream()).ReadToEnd();
            }
        }
    }
}
