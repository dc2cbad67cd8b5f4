using System.Net.NetworkInformation;
using System.Windows.Forms;
using Diagnostics = System.Diagnostics;

namespace Common
{
    /// <summary>
    /// The numbers are explicit, with gaps. The error modes take the values 97 to 99.
    /// </summary>
    public enum WhoisModes
    {
        None = 0,
        Cached = 1,
        Protected = 2,
        Blocked = 3,
        Force_off = 10,
        ErrorRangeOverlap = 97,
        ErrorCountry = 98,
        ErrorASN = 99
    }
}

public enum ScheduleActions
{
    None=0,
    Allow=1,
    Block=2,
    Redirect=3, 
    TPL=5,
    TPL_Redirect=6,
    Protected=7,
    Cookie_Crumble=8,
    Off=10
}
