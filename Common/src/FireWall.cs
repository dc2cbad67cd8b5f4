using System;
using System.Collections.Generic;
using NetFwTypeLib;

public class FireWall
{
    private const string CLSID_FIREWALL_MANAGER = "{304CE942-6E39-40D8-943A-B913C40C9CD4}";
    private INetFwPolicy2 fwPolicy2;
    private NET_FW_PROFILE_TYPE2_ fwCurrentProfileTypes;
    public static string ProgramName = "Program Name";

    /// <summary>
    /// FireWall constructor will verify Windows Vista or higher before calling the firewall class
    /// </summary>
    public FireWall()
    {
        // Throws before any COM object is created, so callers on an older or non-NT system get an
        // InvalidOperationException rather than a COM failure.
        if (!IsVista)
            throw new System.InvalidOperationException("This class is designed only for Windows Vista and higher.");

        Type policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
        fwPolicy2 = (INetFwPolicy2)Activator.CreateInstance(policyType);
        fwCurrentProfileTypes = (NET_FW_PROFILE_TYPE2_)(fwPolicy2.CurrentProfileTypes);

        // CurrentProfileTypes is a bit mask; 6 is the private and public bits together, and this
        // narrows it to the private profile alone.
        if (Convert.ToInt32(fwCurrentProfileTypes) == 6)
        {
            fwCurrentProfileTypes = NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE;
        }
    }

    /// <summary>
    /// True when running on Windows NT 6.0 (Vista) or higher
    /// </summary>
    private static bool IsVista { get { return ((Environment.OSVersion.Version >= new Version("6.0.0")) && (Environment.OSVersion.Platform == PlatformID.Win32NT)); } }
    private static INetFwMgr M_Manager = null;
    /// <summary>
    /// Returns the cached firewall manager, creating it on first use
    /// </summary>
    private static INetFwMgr GetFirewallManager()
    {
        // The manager is created once and reused for all later calls.
        if (M_Manager != null) return M_Manager;

        Type objectType = Type.GetTypeFromCLSID(new Guid(CLSID_FIREWALL_MANAGER));
        M_Manager = Activator.CreateInstance(objectType) as INetFwMgr;

        return M_Manager;
    }
    /// <summary>
    /// Use this function to punch through any non-protocol case, many network games will fall under this.
    /// </summary>
    public static bool AllowThisProgram(String Protocol, String RemotePorts, String LocalPorts, string Direction)
    {
        // FriendlyName is normally the executable file name, so this joins the base folder and exe
        // name into a full path.
        String ProgramFileName = AppDomain.CurrentDomain.BaseDirectory + AppDomain.CurrentDomain.FriendlyName;
        int iSep = ProgramFileName.LastIndexOf("\\");
        String ProgramName = ProgramFileName.Substring(iSep + 1);
        return AllowProgram(ProgramName, ProgramFileName, Protocol, RemotePorts, LocalPorts, Direction);
    }
    /// <summary>
    /// Use this function to punch through any non-protocol case, many network games will fall under this.
    /// </summary>
    public static bool AllowProgram(String ProgramName, String ProgramFileName, String Protocol, String RemotePorts, String LocalPorts, string Direction)
    {
        FireWall fireWall = new FireWall();
        string RuleName = "Allow " + ProgramName + " " + Protocol + " " + Direction;
        // A blank Protocol or Direction leaves a double space in the name; collapsing it keeps the
        // name equal to the one removed and re-added on later calls.
        RuleName = RuleName.Replace("  ", " ");
        // Removing any rule of the same name first means repeated calls replace the rule instead
        // of adding duplicates.
        fireWall.fwPolicy2.Rules.Remove(RuleName);
        PROTOCOL FireWallProtocol = PROTOCOL.NET_FW_IP_PROTOCOL_TCP;
        // Matching is by substring, so "udp", "UDP6" or "tcp/udp" all pick UDP; anything that is
        // neither blank nor mentions udp or icmp falls back to TCP.
        if (Protocol.ToLower().IndexOf("udp") > -1)  //User Datagram Protocol
            FireWallProtocol = PROTOCOL.NET_FW_IP_PROTOCOL_UDP;
        else if (Protocol.ToLower().IndexOf("icmp") > -1)  //Internet Control Message Protocol
            FireWallProtocol = PROTOCOL.NET_FW_IP_PROTOCOL_ICMP;
        else if (Protocol.Trim().Length==0)
            FireWallProtocol = PROTOCOL.NET_FW_IP_PROTOCOL_ANY;

        // Any Direction containing "out" makes an outbound rule; every other value, including an
        // empty one, makes an inbound rule.
        if (Direction.ToLower().IndexOf("out") > -1)
            return fireWall.AddNewRule(RuleName, RuleName + " " + RemotePorts + LocalPorts, "", RemotePorts, LocalPorts, FireWallProtocol, NET_FW_ACTION_.NET_FW_ACTION_ALLOW, NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT, ProgramFileName, true);
        else
            return fireWall.AddNewRule(RuleName, RuleName + " " + RemotePorts + LocalPorts, "", RemotePorts, LocalPorts, FireWallProtocol, NET_FW_ACTION_.NET_FW_ACTION_ALLOW, NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN, ProgramFileName, true);

    }

    /// <summary>
    /// This is a specific case private procedure used by this class when adding the exception rule
    /// </summary>
    private bool AddNewRule(string RuleName, string Description, String RemoteAddresses, string RemotePorts, string LocalPorts, PROTOCOL Protocol, NET_FW_ACTION_ Action, NET_FW_RULE_DIRECTION_ Direction, string ApplicationName, bool DontUpdate)
    {
        Type type = Type.GetTypeFromProgID("HNetCfg.FWRule");
        INetFwRule pol = (INetFwRule)Activator.CreateInstance(type);
        // The program path is attached only to allow rules, and only when one was given, so an
        // empty path yields a rule not tied to a program.
        if (Action == NET_FW_ACTION_.NET_FW_ACTION_ALLOW)
            if (ApplicationName.Length>0)
                pol.ApplicationName = ApplicationName;

        pol.Enabled = true;
        // The static ProgramName field, not the program argument, prefixes every rule description.
        pol.Description = ProgramName + " IP Rule " + Description;
        pol.Direction = Direction;
        pol.Action = Action;
        pol.Protocol = Convert.ToInt32(Protocol);
        pol.RemoteAddresses = RemoteAddresses;
        pol.Name = RuleName;
        pol.InterfaceTypes = "All";
        pol.LocalAddresses = "*";
        // Ports are only set for TCP and UDP; setting them on an ICMP or any-protocol rule would
        // be rejected by the firewall API.
        if (RemotePorts.Length > 0 && (Protocol!= PROTOCOL.NET_FW_IP_PROTOCOL_ANY && Protocol != PROTOCOL.NET_FW_IP_PROTOCOL_ICMP))
            pol.RemotePorts = RemotePorts;
        if (LocalPorts.Length > 0 && (Protocol!= PROTOCOL.NET_FW_IP_PROTOCOL_ANY && Protocol != PROTOCOL.NET_FW_IP_PROTOCOL_ICMP))
            pol.LocalPorts = LocalPorts;
        
        try
        {
            // Any failure while adding, such as missing admin rights, is reported as false rather
            // than thrown.
            fwPolicy2.Rules.Add(pol);
            return true;
        }
        catch (System.Exception)
        {
            return false;
        }
    }
    /// <summary> Protocol values used when creating a firewall rule.</summary>
    public enum PROTOCOL
    {
        NET_FW_IP_PROTOCOL_ICMP = 1, //Internet Control Message Protocol
        NET_FW_IP_PROTOCOL_TCP = 6,  //Transmission Control Protocol
        NET_FW_IP_PROTOCOL_UDP = 17,  //User Datagram Protocol
        /// <summary>
        /// 256 is the firewall API's value for any protocol; the others are the IP protocol
        /// numbers.
        /// </summary>
        NET_FW_IP_PROTOCOL_ANY = 256  //Any Protocol that is used 
    }


}
