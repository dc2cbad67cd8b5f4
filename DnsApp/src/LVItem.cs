using System.Windows.Forms;

namespace DnsApp
{
    /// <summary>
    /// An upstream DNS server in the Server box; Value is "host:port".
    /// </summary>
    public class LVItem
    {
        public string Name = "";
        public string Value = "";

        public LVItem(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public override string ToString()
        {
            return Name + " " + Value;
        }

        /// <summary>
        /// Fills the box with the known public servers and Custom, whose value is the CustomDNS
        /// setting.
        /// </summary>
        public static void FillCombo(ToolStripComboBox Combo)
        {
            Combo.Items.Clear();
            Combo.Items.Add(new LVItem("Google", "8.8.8.8:53"));
            Combo.Items.Add(new LVItem("Google2", "8.8.4.4:53"));
            Combo.Items.Add(new LVItem("OpenDNS", "208.67.222.222:53"));
            Combo.Items.Add(new LVItem("Cloudflare", "1.1.1.1:53"));
            Combo.Items.Add(new LVItem("Quad9", "9.9.9.9:53"));
            Combo.Items.Add(new LVItem("Custom", Helper.LoadSetting("CustomDNS", "192.168.1.21:53")));
        }
    }
}
