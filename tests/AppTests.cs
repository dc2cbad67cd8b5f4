/*
 * Builds the main window and the settings window, reaches private controls and handlers through
 * the TestEnv reflection helpers, and checks what the user would see. It also checks the string
 * helpers behind them. Settings written through Service persist for later tests, so the tests that
 * change them put the defaults back before leaving.
 */
using DnsServer;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DnsApp.Tests
{
    public class AppTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Setup runs before each one.
        /// </summary>
        public AppTests() { TestEnv.Setup(); }

        [Fact]
        public void WindowOpensWithServerBoxHoldingCustomFromItsSetting()
        {
            // Saved before the window is built, because the window fills the Custom entry of its
            // server box from this setting.
            Service.SaveSetting("CustomDNS", "127.0.0.1:5353");
            using (FrmDNS F = new FrmDNS())
            {
                F.Show();
                ToolStripComboBox Box = (ToolStripComboBox)TestEnv.Get(F, "CboDnsServers");
                // Single fails the test if there is no Custom entry or more than one.
                LVItem Custom = Box.Items.Cast<LVItem>().Single(I => I.Name == "Custom");
                Assert.Equal("127.0.0.1:5353", Custom.Value);
                Assert.True(Box.Items.Count > 1);
                // Rows built by other tests carry 15 cells to match these 15 columns.
                Assert.Equal(15, ((ListView)TestEnv.Get(F, "LviewDNS")).Columns.Count);
            }
        }

        [Fact]
        public void HeaderClickSortsNumbersAsNumbersTextAsTextAndAgainReverses()
        {
            using (FrmDNS F = new FrmDNS())
            {
                F.Show();
                ListView L = (ListView)TestEnv.Get(F, "LviewDNS");
                // Each two-cell row is padded with 13 empty cells so every one of the 15 columns
                // has a subitem to sort on.
                foreach (string[] Row in new[] { new[] { "10", "b.com" }, new[] { "9", "c.com" }, new[] { "100", "a.com" } })
                    L.Items.Add(new ListViewItem(Row.Concat(Enumerable.Repeat("", 13)).ToArray()));
                // The handler is private, so it is invoked through reflection with a null sender.
                var Click = typeof(FrmDNS).GetMethod("LviewDNS_ColumnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                Func<int, string> Sort = C =>
                {
                    Click.Invoke(F, new object[] { null, new ColumnClickEventArgs(C) });
                    return string.Join(",", L.Items.Cast<ListViewItem>().Select(I => I.SubItems[C].Text));
                };
                // The first click on a column sorts it descending by numeric value, giving
                // 100,10,9; a text sort would put 9 first.
                Assert.Equal("100,10,9", Sort(0));
                // A second click on the same column reverses the order.
                Assert.Equal("9,10,100", Sort(0));
                // A click on a new column starts descending again, here by text.
                Assert.Equal("c.com,b.com,a.com", Sort(1));
            }
        }

        [Fact]
        public void ListTrimsItsOldestRowsPast1000()
        {
            using (FrmDNS F = new FrmDNS())
            {
                ListView L = (ListView)TestEnv.Get(F, "LviewDNS");
                L.Items.AddRange(Enumerable.Range(1, 1001).Select(i => new ListViewItem(new[] { i.ToString(), "h" + i })).ToArray());
                var Trim = typeof(FrmDNS).GetMethod("ResizeListViewSession", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // Past 1000 rows the oldest 500 are removed: 1001 rows leave 501, and the first
                // one left is row 501.
                Trim.Invoke(F, null);
                Assert.Equal(501, L.Items.Count);
                Assert.Equal("501", L.Items[0].Text);
                // At 501 rows the limit is not reached, so a second call removes nothing.
                Trim.Invoke(F, null);
                Assert.Equal(501, L.Items.Count);
            }
        }

        [Fact]
        public void HelpHandsHelpFileToTheOpener()
        {
            string Opened = Path.Combine(TestEnv.Run, "opened.txt");
            File.Delete(Opened);
            // The window is disposed right after the click, and the opener writes its file later,
            // so the test polls for it.
            using (FrmDNS F = new FrmDNS()) TestEnv.Call(F, "ButHelp_Click");
            TestEnv.WaitFor(() => File.Exists(Opened) && File.ReadAllText(Opened).Length > 0);
            Assert.Contains("/mnt/HelpDns.txt", File.ReadAllText(Opened));
            // The help text is written to disk before its path is handed on.
            Assert.True(File.Exists("/mnt/HelpDns.txt"));
        }

        [Fact]
        public void SettingsWindowSavesValuesAndScheduleRows()
        {
            using (FrmDNS F = new FrmDNS())
            {
                TestEnv.Call(F, "MAdvanced_Click");
                // The Advanced handler opens the settings window without returning it, so the test
                // finds it among the open forms.
                FrmSettings S = Application.OpenForms.OfType<FrmSettings>().Single();
                ((TextBox)TestEnv.Get(S, "TxtClientPort")).Text = "5454";
                ((CheckBox)TestEnv.Get(S, "ChkUseWhois")).Checked = true;
                DataTable Rows = (DataTable)((DataGridView)TestEnv.Get(S, "GridSchedules")).DataSource;
                DataRow R = Rows.NewRow();
                R["IP"] = "192.168.77.9"; R["MachineName"] = "kid-pc"; R["StartTime"] = 8.00M; R["EndTime"] = 20.30M;
                // An action name that is no known schedule action is saved as None, as the check
                // after the save shows.
                R["Action"] = "NotAnAction"; R["Flags"] = "";
                Rows.Rows.Add(R);
                TestEnv.Call(S, "ButSave_Click");
                Assert.Equal("5454", Service.LoadSetting("ClientPort", "53"));
                Assert.True(Service.UseWhois);
                DataRow Saved = TimeSchedules.LoadData().Select("MachineName='kid-pc'").Single();
                Assert.Equal("None", Saved["Action"]);
                // Puts the global and the saved values back so later tests see the defaults.
                Service.UseWhois = false;
                Service.SaveSetting("UseWhois", "False");
                Service.SaveSetting("ClientPort", "53");
            }
        }

        [Fact]
        public void ChopOffRulesForFoundAndNotFound()
        {
            // The match ignores case, and the match and everything after it are cut off; without a
            // match the string is returned whole.
            Assert.Equal("www.example", "www.example.COM".ChopOffAfter(".com"));
            Assert.Equal("no dots", "no dots".ChopOffAfter("."));
            // ChopOffBefore keeps what follows the marker, including the leading space; without
            // the marker the string is unchanged.
            Assert.Equal(" 1.2.3.4", "Address: 1.2.3.4".ChopOffBefore(":"));
            Assert.Equal("GET /name/p/m", "GET /name/p/m".ChopOffBefore("://"));
        }

        [Fact]
        public void CleanDataKeepsTextDigitsAndLineEnds()
        {
            // The tab is dropped, the space is kept, and CR LF comes back as Environment.NewLine.
            Assert.Equal("name=pc1" + Environment.NewLine + "port 53", Helper.CleanData(System.Text.Encoding.ASCII.GetBytes("name=pc1\r\nport\t 53"), 0));
        }
    }
}
