/*
 * Declares two enums of fixed numeric codes: WhoisModes inside the Common namespace, and
 * ScheduleActions in the global namespace, which needs no using directive.
 */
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
        NA = 4,
        Normal = 5,
        Private = 6,
        Bad = 7,
        Chip = 8,
        WhiteList = 9,
        Force_off = 10,
        BlockSite = 11,
        RedirectRegex = 12,
        RedirectOff = 13,
        Redirect = 14,
        Whois = 15,
        ErrorRangeOverlap = 97,
        ErrorCountry = 98,
        ErrorASN = 99
    }
}

public enum ScheduleActions
{
    None=0,
    /// <summary>
    /// Undecided shares the value 0 with None, so the two compare equal.
    /// </summary>
    Undecided=None,
    Allow=1,
    Block=2,
    Redirect=3, 
    /// <summary>
    /// The values 4 and 9 are skipped, so casting either gives no named member.
    /// </summary>
    TPL=5,
    TPL_Redirect=6,
    Protected=7,
    /// <summary>
    /// Protect shares the value 7 with Protected.
    /// </summary>
    Protect=Protected,
    Cookie_Crumble=8,
    Off=10,
    Filter_Allow=11,
    Filter_Off=12,
    ScheduleFilter=13,
    ReadyForPCScheduling=14,
    ProtectedWhois=15,
    Whois=16,
    Time=17
}
