/*
 * Checks whois lookups, their saved file and range matching, the whois client's trip and reset,
 * single-IP refreshes, row clicks in the window, and the country-code table fed from web pages.
 * Everything runs against the shared server and the saved files under /mnt. The tests undo what
 * they change, such as UseWhois and the whois failure count, before leaving.
 */
using Common;
using DnsServer;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DnsApp.Tests
{
    [Collection("Server")]
    public class WhoisTests
    {
        [Fact]
        public void LookupFillsWhoisFromTheServiceSavesItAndAnswersCarryIt()
        {
            Service.UseWhois = true;
            try
            {
                ServerTests.Ask("www.example.com");
                // With whois on, a plain lookup fills whois for the answered address later, so the
                // test polls before reading the file.
                TestEnv.WaitFor(() => WhoisServer.FindWhois("203.0.113.10").Whois.Length > 0);
                Assert.Contains("Example Networks Ltd", File.ReadAllText("/mnt/Whois.xml"));
                Assert.True(WhoisServer.LoadData(true) > 0);
                // After reloading from the file, a different address inside the stored range
                // returns the same record.
                WhoJsonItem W = WhoisServer.FindWhois("203.0.113.77");
                Assert.Equal("Example Networks Ltd", W.Whois);
                Assert.Equal("GB", W.Country);
                Assert.Equal(64500, W.ASN);
                // The cache entry gets its ASN and whois later than the answer, so the test polls
                // first.
                TestEnv.WaitFor(() => Service.GetCacheLookup("www.example.com").ASN > 0);
                Assert.Equal("Example Networks Ltd", Service.GetCacheLookup("www.example.com").Whois);
            }
            finally
            {
                Service.UseWhois = false;
            }
        }

        [Fact]
        public void AnswerParsingAndSmallestRange()
        {
            string Country = "", Range = "";
            // The name, the two-letter country and the range text are all parsed from the TCP
            // answer.
            Assert.Equal("Beispiel Netz GmbH", WhoisServer.GetDataOnTCPPort("198.51.100.9", ref Country, ref Range));
            Assert.Equal("DE", Country);
            Assert.Equal("198.51.100.0 - 198.51.100.127", Range);
            WhoisServer.AddNewLookup("198.51.0.0", "198.51.255.255", "Wide Net", 64999, "US");
            WhoisServer.AddNewLookup("198.51.100.0", "198.51.100.255", "Narrow Net", 64501, "DE");
            // Where ranges overlap the narrower one wins, while an address only in the wide range
            // gets the wide one.
            Assert.Equal("Narrow Net", WhoisServer.FindWhois("198.51.100.203").Whois);
            Assert.Equal("Wide Net", WhoisServer.FindWhois("198.51.7.3").Whois);
            // SetMode matches the name ignoring case and returns how many records it changed.
            Assert.Equal(1, WhoisServer.SetMode("narrow net", WhoisModes.Bad));
            Assert.Equal(WhoisModes.Bad, WhoisServer.FindWhois("198.51.100.203").Mode);
        }

        [Fact]
        public void FourEmptyAnswersTripTheServerUntilReset()
        {
            string Country = "";
            // Stop(true) resets the failure count so the sequence starts clean.
            WhoisServer.Stop(true);
            // Four calls that get nothing back each return Error.
            for (int i = 0; i < 4; i++) Assert.Equal("Error", WhoisServer.GetWhois("100.64.0." + (i + 1), "", ref Country, true).Whois);
            // After four failures a call returns an empty whois.
            Assert.Equal("", WhoisServer.GetWhois("100.64.0.9", "", ref Country, true).Whois);
            WhoisServer.Stop(true);
            // After the reset, a call returns Error again.
            Assert.Equal("Error", WhoisServer.GetWhois("100.64.0.9", "", ref Country, true).Whois);
            WhoisServer.Stop(true);
        }

        [Fact]
        public void RefreshIPSaysNewSameOrErrorAndRefreshesWhois()
        {
            // The fresh address is compared with the old value and tagged New or Same; the old
            // value may carry its earlier tag.
            Assert.Equal("198.51.100.8 <New", Service.RefreshSingleIP("shop.example.net", "10.1.1.1", false));
            Assert.Equal("198.51.100.8 <Same", Service.RefreshSingleIP("shop.example.net", "198.51.100.8 <New", false));
            // A name that no longer resolves gives an empty address tagged Error.
            Assert.Equal(" <Error", Service.RefreshSingleIP("gone.example.net", "10.1.1.1", false));
            string Country = "";
            int ASN = 0;
            // Returns the whois name and fills the country and ASN through the ref arguments.
            Assert.Equal("Beispiel Netz GmbH", WhoisServer.RefreshWhois("198.51.100.8", ref Country, ref ASN));
            Assert.Equal(64501, ASN);
            Assert.Equal("DE", Country);
        }

        [Fact]
        public void RowClickCopiesAndFillsDoubleClickOpensDetailPage()
        {
            using (FrmDNS F = new FrmDNS())
            {
                ((Timer)TestEnv.Get(F, "TimerDNS")).Enabled = false;
                F.Show();
                ListView L = (ListView)TestEnv.Get(F, "LviewDNS");
                ListViewItem Item = new ListViewItem(new[] { "1", "mail.example.com", "203.0.113.11", "", "Done", "1", "", "", "", "", "", "", "", "", "" });
                L.Items.Add(Item);
                Item.Selected = true;
                TestEnv.Call(F, "LviewDNS_Click");
                // A click copies the IP and the host, two spaces apart, and fills column 11 with
                // the host and column 12 with the whois name.
                Assert.Equal("203.0.113.11  mail.example.com", Clipboard.GetText());
                Assert.Equal("mail.example.com", Item.SubItems[11].Text);
                Assert.Equal("Example Networks Ltd", Item.SubItems[12].Text);
                string Opened = Path.Combine(TestEnv.Run, "opened.txt");
                File.Delete(Opened);
                // A double click opens a detail page for the row's IP.
                TestEnv.Call(F, "LviewDNS_DoubleClick");
                TestEnv.WaitFor(() => File.Exists(Opened));
                Assert.Contains("203.0.113.11", File.ReadAllText(Opened));
            }
        }

        [Fact]
        public void PublicIPAndCountryCodeComeFromTheWebPages()
        {
            Helper.GetMyPublicIPNow();
            TestEnv.WaitFor(() => Helper.MyPublicIP == "127.0.0.1");
            Assert.Equal("127.0.0.1", Helper.MyPublicIP);
            // An unknown address returns empty at first; its lookup runs in the background and
            // later gives the three-letter code.
            Assert.Equal("", CountryCodes.GetCountry("198.51.100.99", "x.example.org"));
            TestEnv.WaitFor(() => CountryCodes.GetCountry("198.51.100.99", "x.example.org") != "");
            Assert.Equal("DEU", CountryCodes.GetCountry("198.51.100.99", "x.example.org"));
            // A save asked for inside the two-minute window is kept for the next one.
            System.Threading.Thread.Sleep(1000);
            // Clearing LastSaveTime lets this save go through at once.
            typeof(CountryCodes).GetField("LastSaveTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
            CountryCodes.SaveCountryCodes();
            Assert.Contains("DEU", File.ReadAllText("/mnt/Country.xml"));
            // Two unknown addresses seen together are both looked up.
            CountryCodes.GetCountry("198.18.1.7", "a.example.org");
            CountryCodes.GetCountry("198.18.2.7", "b.example.org");
            TestEnv.WaitFor(() => CountryCodes.GetCountry("198.18.1.7", "a.example.org") != "" && CountryCodes.GetCountry("198.18.2.7", "b.example.org") != "");
            Assert.Equal("NLD", CountryCodes.GetCountry("198.18.1.7", "a.example.org"));
            Assert.Equal("NLD", CountryCodes.GetCountry("198.18.2.7", "b.example.org"));
        }

        [Fact]
        public void CountryTableRowsWidenGetFixedAndNamesReload()
        {
            // IPv6 addresses get the fixed text IPv6.
            Assert.Equal("IPv6", CountryCodes.GetCountry("2001:db8::1", "", false, false));
            // A wider request over two rows becomes one row over the whole request.
            CountryCodes.GetOrAddCountry("10.1.0.0", "", 255, "FR");
            CountryCodes.GetOrAddCountry("10.1.3.0", "", 255, "NL");
            CountryCodes.GetOrAddCountry("10.1.0.0", "", 1023, "");
            Assert.Equal("FRA", CountryCodes.GetCountry("10.1.2.9", "", false, false));
            // A row with no code is fixed from the web page with its three-letter code.
            CountryCodes.xAppendNewCountry(Helper.IPtoLonger("198.18.0.0"), Helper.IPtoLonger("198.18.0.255"), "", "", 0);
            // The first call returns NL and the second NLD, once the row has been fixed.
            Assert.Equal("NL", CountryCodes.GetCountry("198.18.0.5", "c.example.org", false, true));
            Assert.Equal("NLD", CountryCodes.GetCountry("198.18.0.5", "c.example.org", false, true));
            // Clear then Start reads the names file again.
            System.Data.DataTable Names = new System.Data.DataTable("Data");
            Names.Columns.Add("Code"); Names.Columns.Add("C3"); Names.Columns.Add("Country");
            Names.Rows.Add("NZ", "NZL", "New Zealand");
            Names.WriteXml("/mnt/CountryNames.xml", System.Data.XmlWriteMode.WriteSchema);
            CountryCodes.Clear();
            CountryCodes.Start();
            // The names file written above has Code, C3 and Country columns, and CodeToCountryName
            // maps the two-letter code to the name.
            Assert.Equal("New Zealand", CountryCodes.CodeToCountryName("NZ"));
        }
    }
}
