/*
 * Checks how the tracking-protection lists, redirect-all, the hosts file and time schedules change
 * the answer the running server gives, asking through ServerTests.Ask and finding the matching
 * session row. Each test turns its switch on inside try and off in finally. The schedule tests end
 * by leaving a None row for this machine, because the server, its switches and its saved files are
 * shared by the whole collection.
 */
using DnsServer;
using System;
using System.Data;
using System.Globalization;
using Xunit;

namespace DnsApp.Tests
{
    [Collection("Server")]
    public class RuleTests
    {
        static Common.DNSLookup Ask(string Name) { return ServerTests.Ask(Name); }

        [Fact]
        public void TrackingProtectionBlocksAllowsAndRedirectsAnswers()
        {
            Service.UseTrackingProtection = true;
            try
            {
                // Asked once with no rule, so the block added next has to override an answer that
                // is already known.
                Ask("news.example.org");
                Assert.True(TrackProtectionList.AddBlock("news.example.org", ""));
                // A blocked name gets the RedirectBlockIP the fixture set.
                Assert.Equal("127.0.0.2", Ask("news.example.org").IP);
                Assert.NotNull(ServerTests.Row("news.example.org", SessionState.Block));
                Assert.True(TrackProtectionList.RemoveBlock("news.example.org"));
                Assert.Equal("198.51.100.7", Ask("news.example.org").IP);

                Assert.True(TrackProtectionList.AddBlock("example.org", ""));
                Assert.True(TrackProtectionList.AddAllow("news.example.org", ""));
                // An allow on the exact host wins over a block on its parent domain.
                Assert.Equal("198.51.100.7", Ask("news.example.org").IP);
                TrackProtectionList.RemoveAllow("news.example.org");
                TrackProtectionList.RemoveBlock("example.org");

                Assert.True(TrackProtectionList.AddRedirectProxy("shop.example.net", ""));
                // A redirect-proxy host gets ProxyServer1, read from the property file the fixture
                // wrote.
                Assert.Equal("10.9.8.7", Ask("shop.example.net").IP);
                Assert.True(TrackProtectionList.RemoveRedirectProxy("shop.example.net"));
                Assert.Equal("198.51.100.8", Ask("shop.example.net").IP);
            }
            finally
            {
                Service.UseTrackingProtection = false;
            }
        }

        [Fact]
        public void RedirectAllSendsEveryAnswerToTheProxy()
        {
            Service.RedirectAllUDP = true;
            try
            {
                Assert.Equal("10.9.8.7", Ask("mail.example.com").IP);
                Assert.NotNull(ServerTests.Row("mail.example.com", SessionState.Redirect));
            }
            finally
            {
                Service.RedirectAllUDP = false;
            }
        }

        [Fact]
        public void HostsFileEntryIsAnsweredWithItsForcedIP()
        {
            // The name is answered from the hosts file as a Hit row marked Forced-IP.
            Assert.Equal("127.0.0.1", Ask("checkip.dyndns.org").IP);
            Assert.Equal("Forced-IP", ServerTests.Row("checkip.dyndns.org", SessionState.Hit).ReverseLookup);
        }

        /// <summary>
        /// Replaces all schedule rows with this one row and saves it, returning the table so a test
        /// can add more rows.
        /// </summary>
        static DataTable Schedule(string IP, string Machine, decimal Start, decimal End, string Action)
        {
            DataTable DT = TimeSchedules.LoadData();
            DT.Rows.Clear();
            DataRow R = DT.NewRow();
            R["IP"] = IP; R["MachineName"] = Machine; R["StartTime"] = Start; R["EndTime"] = End; R["Action"] = Action; R["Flags"] = "";
            DT.Rows.Add(R);
            TimeSchedules.SaveData(DT);
            return DT;
        }

        [Fact]
        public void TimeScheduleBlocksThisMachineAndOneWithoutSchedule()
        {
            Service.UseTimeSchedules = true;
            try
            {
                // Start and end both at 24.00 cover the whole day, so this machine's lookups are
                // blocked.
                Schedule("127.0.0.1", Environment.MachineName, 24.00M, 24.00M, "Block");
                Assert.Equal("127.0.0.2", Ask("www.example.com").IP);
                Assert.NotNull(ServerTests.Row("www.example.com", SessionState.BlockTime));
                Schedule("192.168.77.9", "kid-pc", 24.00M, 24.00M, "Allow");
                // The only row now belongs to another machine, yet this machine, which has no row,
                // is still blocked.
                Assert.Equal("127.0.0.2", Ask("mail.example.com").IP);
            }
            finally
            {
                Service.UseTimeSchedules = false;
                // Leaves a None row for this machine so the other tests are not blocked.
                Schedule("127.0.0.1", Environment.MachineName, 6.45M, 23.45M, "None");
            }
            // With schedules off, the normal upstream address comes back.
            Assert.Equal("203.0.113.10", Ask("www.example.com").IP);
        }

        static decimal At(int MinutesFromNow)
        {
            // Turns now plus an offset into minutes of the day; adding 1440 keeps negative offsets
            // positive. At 22:30 with +120: 1350 + 120 + 1440 = 2910, and 2910 % 1440 = 30.
            int M = ((int)DateTime.Now.TimeOfDay.TotalMinutes + MinutesFromNow + 1440) % 1440;
            // Writes minutes as hours.minutes, so 30 minutes becomes 0.30 and 615 becomes 10.15.
            return decimal.Parse((M / 60) + "." + (M % 60).ToString("00"), CultureInfo.InvariantCulture);
        }

        [Fact]
        public void TimeWindowsInsideTheDayPastMidnightAndAllDay()
        {
            string Flags = "";
            // A window from an hour ago to an hour ahead contains now.
            Schedule("10.0.0.1", "pc", At(-60), At(60), "Block");
            Assert.Equal(ScheduleActions.Block, TimeSchedules.GetTimeAction("10.0.0.1", "pc", true, ref Flags));
            // A window lying wholly later in the day does not.
            Schedule("10.0.0.1", "pc", At(60), At(120), "Block");
            Assert.Equal(ScheduleActions.None, TimeSchedules.GetTimeAction("10.0.0.1", "pc", true, ref Flags));
            // A start later than the end wraps past midnight; from an hour ago around to two hours
            // ago covers now.
            Schedule("10.0.0.1", "pc", At(-60), At(-120), "Redirect");
            Assert.Equal(ScheduleActions.Redirect, TimeSchedules.GetTimeAction("10.0.0.1", "pc", true, ref Flags));
            // The wrapped window from an hour ahead to an hour ago leaves now out.
            Schedule("10.0.0.1", "pc", At(60), At(-60), "Redirect");
            Assert.Equal(ScheduleActions.None, TimeSchedules.GetTimeAction("10.0.0.1", "pc", true, ref Flags));
            DataTable DT = Schedule("10.0.0.1", "pc", 24.00M, 24.00M, "Allow");
            // A row left without a time is skipped; the others still load.
            DataRow Empty = DT.NewRow();
            Empty["IP"] = "10.0.0.3"; Empty["StartTime"] = DBNull.Value; Empty["Action"] = "Block";
            DT.Rows.InsertAt(Empty, 0);
            TimeSchedules.SaveData(DT);
            // The asked IP differs from the row's and the name differs only in case, yet the
            // all-day Allow row applies.
            Assert.Equal(ScheduleActions.Allow, TimeSchedules.GetTimeAction("10.0.0.2", "PC", true, ref Flags));
            // With the third argument false the result is Off, whatever the rows say.
            Assert.Equal(ScheduleActions.Off, TimeSchedules.GetTimeAction("10.0.0.1", "pc", false, ref Flags));
            Schedule("127.0.0.1", Environment.MachineName, 6.45M, 23.45M, "None");
        }

        [Fact]
        public void TplRuleBranches()
        {
            string Tip = "";
            Service.UseTrackingProtection = false;
            // With protection off every name gets Off before any list is consulted.
            Assert.Equal(Rules.Off, DNSHelper.GetTPLRule("ads.rule.test", "", "", ref Tip, false));
            Service.UseTrackingProtection = true;
            try
            {
                TrackProtectionList.AddBlock("ads.rule.test", "");
                TrackProtectionList.AddProtect("bank.rule.test", "");
                TrackProtectionList.AddAllow("ok.rule.test", "");
                // A subdomain of a blocked host is blocked too, and the tip says so.
                Assert.Equal(Rules.Block, DNSHelper.GetTPLRule("x.ads.rule.test", "", "", ref Tip, false));
                Assert.Contains("Blocked", Tip);
                // A protected host gives Redirect, but gives Off when the last argument is true.
                Assert.Equal(Rules.Redirect, DNSHelper.GetTPLRule("bank.rule.test", "", "", ref Tip, false));
                Assert.Equal(Rules.Off, DNSHelper.GetTPLRule("bank.rule.test", "", "", ref Tip, true));
                Assert.Equal(Rules.Allow, DNSHelper.GetTPLRule("ok.rule.test", "", "", ref Tip, false));
                // A host on no list gives None.
                Assert.Equal(Rules.None, DNSHelper.GetTPLRule("other.test", "", "", ref Tip, false));
            }
            finally
            {
                TrackProtectionList.RemoveBlock("ads.rule.test");
                TrackProtectionList.RemoveProtect("bank.rule.test");
                TrackProtectionList.RemoveAllow("ok.rule.test");
                Service.UseTrackingProtection = false;
            }
        }

        [Fact]
        public void ListEditsRefuseRepeatsAndMoveHostsBetweenSections()
        {
            Assert.True(TrackProtectionList.AddAllow("move.rule.test", ""));
            // A second add of the same host returns false.
            Assert.False(TrackProtectionList.AddAllow("move.rule.test", ""));
            // Adding the host to the block list takes it out of the allow list, as IsAllow below
            // then fails.
            Assert.True(TrackProtectionList.AddBlock("move.rule.test", ""));
            string Msg = "";
            Assert.False(TrackProtectionList.IsAllow("move.rule.test", "", "", "", ref Msg));
            Assert.True(TrackProtectionList.IsBlocked("move.rule.test", "", "", "", ref Msg));
            Assert.True(TrackProtectionList.RemoveBlock("move.rule.test"));
            // Removing a host that is no longer listed returns false.
            Assert.False(TrackProtectionList.RemoveBlock("move.rule.test"));
            Assert.False(TrackProtectionList.IsBlocked("move.rule.test", "", "", "", ref Msg));
        }
    }
}
