/*
 * Starts the Windows Forms app with visual styles and runs FrmDNS as its main window.
 */
using System;
using System.Windows.Forms;

namespace DnsApp
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmDNS());
        }
    }
}
