/*
 * Static helpers for a DNS server, mostly about the local network. GetDnsSuffix scans every
 * network interface and fills the shared statics: this machine's IPv4 address, the comma list of
 * its addresses, the subnet prefix, the DNS suffix, and the gateway, DHCP and DNS addresses. It
 * runs lazily on the first read of MyIP4, DnsSuffix or IsMyIP, and the address tests read what it
 * leaves behind. The public address is fetched on a background thread and cached with timestamps.
 * Other helpers convert IPv4 text to numbers and test ranges, read settings from the registry or
 * Property.txt, fetch web pages and talk raw TCP or UDP.
 */
using System;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;
using NetFwTypeLib;

public static class Helper
{
    /// <summary>
    /// Name of the subkey under the current user's registry hive where SaveSetting and the
    /// two-argument LoadSetting keep values.
    /// </summary>
    public static string MainProgramName="DnsServer";
    /// <summary>
    /// Opens a file or link with the desktop's opener: the Windows shell, or xdg-open elsewhere,
    /// which Mono's shell execute does not reach.
    /// </summary>
    public static void OpenWithShell(string FileOrUrl)
    {
        if(Path.DirectorySeparatorChar=='\\')Process.Start(FileOrUrl);
        else Process.Start(new ProcessStartInfo("xdg-open","\""+FileOrUrl+"\""){UseShellExecute=false});
    }
    static string M_AllMyIps="";
    static string M_MyIP4="";
    public static string MySubDomain="";
    public static string MyIP4
    {
        get{
            // A non-empty cached value is returned without a rescan; while no address is found,
            // every read rescans all interfaces.
            if(M_MyIP4.Length>0)return(M_MyIP4);
            GetDnsSuffix();
            return(M_MyIP4);
        }
    }
    public static string MyIP6
    {
        get{
            // Always empty, so IsMyMachine's IPv6 branch compares against "".
            return "";
        }
    }
    static string M_DnsSuffix=null;
    public static string DnsSuffix
    {
        get{
            // Scans only while the field is null; GetDnsSuffix returns "Unknown" when no interface
            // has a suffix, so that scan is not repeated. Assigning null forces a new scan on the
            // next read.
            if(M_DnsSuffix==null)M_DnsSuffix=GetDnsSuffix();
            return(M_DnsSuffix);
        }
        set{
            M_DnsSuffix=value;
        }
    }
    static string M_DhcpServer="";
    public static string OriginalDnsIPAddress="";
    public static string GateWayIP="";
    public static string DhcpServerIP="";
    /// <summary>
    /// Remove Java Script
    /// </summary>
    public static string RemoveJavaScript(string HTML)
    {
        return(RemoveBetweenTags(HTML,"script"));
    }
    /// <summary>
    /// Removes the text between the opening tag and its closing tag. May not work with new lines.
    /// </summary>
    public static string RemoveBetweenTags(string HTML, string Tag)
    {
        // Tags are matched case-insensitively by lowercasing the page for each search while
        // cutting from the original text. Each pass removes one tag pair. With Tag "script", e+9
        // skips the 9-character "</script>". The loop ends when no opening tag is left or an
        // opening tag has no later closing tag.
        Tag=Tag.ToLower();
        int f=0;
        while(f>-1)
        {
            f=HTML.ToLower().IndexOf("<"+Tag+" ");
            if(f==-1)f=HTML.ToLower().IndexOf("<"+Tag+">");
            if(f==-1)return HTML;

            int e=HTML.ToLower().IndexOf("</"+Tag+">",f+4);
            if(f >-1 && e>f)
            {
                HTML=HTML.Substring(0,f)+HTML.Substring(e+Tag.Length+3);
            }
            else
            {
                return HTML;
            }
        }
        return(HTML);
    }    
    static string M_MyPublicIPAddress="4.3.2.1";
    public static string CheckIPDomain="checkip.dyndns.org";
    public static string MyPublicIP
    {
        get{
            // The cached value is used for 15 minutes after the last fetch. After that each read
            // starts a fetch but still returns the old value, because the fetch finishes on
            // another thread.
            if((DateTime.Now-LastGetPublicIPTime).TotalMinutes<15)return(M_MyPublicIPAddress);
            GetMyPublicIPNow();
            return(M_MyPublicIPAddress);
        }
        set
        {
            // Dating the fetch 14 minutes back lets an assigned value stand for about one minute
            // before reads start fetching again.
            LastGetPublicIPTime=DateTime.Now.AddMinutes(-14);
            M_MyPublicIPAddress=value;
        }
    }
    static DateTime LastGetPublicIPTime=DateTime.Now.AddHours(-1);

    public static void GetMyPublicIPNow()
    {
        // Limits background fetches to one per 30 seconds. The 50 ms sleep only gives the thread
        // time to start; the caller does not wait for its result.
        if((DateTime.Now-LastGetPublicIPTime).TotalSeconds<30)return;
        Thread T=new Thread(GetMyPublicFromServer);
        T.Start();
        Thread.Sleep(50);
    }
    private static void GetMyPublicFromServer()
    {
        Thread.Sleep(1000);
        // The timestamp is set after the one-second delay, so calls made during that second can
        // still start more threads.
        LastGetPublicIPTime=DateTime.Now;
        string IP=Extentions.ChopOffAfter(Extentions.ChopOffAfter(Extentions.ChopOffBefore(
             GetWebPage("http://"+CheckIPDomain+"/","","",false,3000,"HideMe:true"),":"),"</body>"),"<").Trim();
        if(Helper.IsIP4Address(IP))
        {
            M_MyPublicIPAddress=IP;
            SaveSetting("MyPublicIPAddress",M_MyPublicIPAddress);
        }
        else M_MyPublicIPAddress=LoadSetting("MyPublicIPAddress","4.3.2.1");
    }
    public static void SaveSetting(string Name, string Value)
    {
        // Every failure is swallowed, so a write that cannot be made is lost without notice.
        try{
            RegistryKey Key = Registry.CurrentUser.CreateSubKey(MainProgramName);
            Key.SetValue(Name,Value);
            Key.Close();
        }
        catch
        {
        }
    }
    public static string GetDnsAddresses()
    {
        string Results="";
        string Hold="";
        NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

        foreach (NetworkInterface adapter in adapters)
        {
            IPInterfaceProperties properties = adapter.GetIPProperties();
            IPAddressCollection dnsServers = properties.DnsAddresses;
            if (dnsServers.Count > 0)
            {
                Console.WriteLine(adapter.Description);
                foreach (IPAddress dns in dnsServers)
                {
                    if(dns.AddressFamily != AddressFamily.InterNetwork)continue;
                    if(Results.IndexOf(dns.ToString())>-1)continue;

                    Results+=Hold+dns.ToString();
                    Hold=",";
               }
            }
        }
        return(Results);
    }
    public static string GetDhcpNameServer()
    {
        // Any failure, such as a missing key or value, gives "".
        try{
            RegistryKey TCP1= Registry.LocalMachine.OpenSubKey
                         (@"SYSTEM\ControlSet001\Services\Tcpip\Parameters");
            return(TCP1.GetValue("DhcpNameServer").ToString());
        }
        catch
        {
            return "";
        }
    }
    public static string LoadSetting(string Name, string Default)
    {
      return(LoadSetting(Name, Default, MainProgramName));
    }
    public static string LoadSetting(string Name, string Default, string ProgramName)
    {
        // The key is created if it is missing, so opening never returns null. A missing value
        // makes GetValue return null, and ToString then throws. The catch stores and returns the
        // default, so the first read of any name also saves it.
        RegistryKey Key = Registry.CurrentUser.CreateSubKey(ProgramName);
        try{
            return(Key.GetValue(Name).ToString());
        }
        catch
        {
            SaveSetting(Name,Default);
            return(Default);
        }
        finally
        {
            Key.Close();
        }
    }
    public static bool IsBroadcastOr127(string IP)
    {
        // Any address starting with one of these prefixes, or equal to the single listed address,
        // counts as local.
        if(IP.StartsWith("192.168."))return true;
        if(IP.StartsWith("0.0.0.")||IP.StartsWith("127.0.0."))return true;
        if(IP=="239.255.255.250")return(true);
        if(IP.StartsWith("224.0.0."))return(true);
        return(false);
    }
    public static bool IsLocalMachine(string IP)
    {
        if(IsMuiltiCast(IP)) return true;
        if(IsBroadcastOr127(IP))return true;
        if((","+M_AllMyIps+",").IndexOf(","+IP+",")>-1)return(true);
        return(false);
    }
    public static bool IsMySubDomain(string IP)
    {
        if(Helper.MyIP4==IP || IsLocalMachine(IP))return(true);
        if(Helper.ThreeDigitIPAddress(Helper.MyIP4)==Helper.ThreeDigitIPAddress(IP))return(true);
        return(false);
    }
    public static void BindToLocalPortClear()
    {
        // Resets the shared counter so the next bind tries port 54301.
        LocalPort=54300;
    }
    static int LocalPort=54300;
    public static void BindToLocalPort(EndPoint IPE, Socket Soc, string ClientIP, int PortOffset)
    {
        // At most four ports are tried. Bind failures are swallowed, so the socket can end up
        // unbound; it is connected after the bind.
        for(int Loop=1;Loop<5;Loop++){
            try{
                // LocalPort is one static counter shared by all callers. It is advanced before
                // each try and wraps from 54399 to 54301, so binds use ports 54301 to 54399. The
                // address bound is MyIP4, whatever ClientIP holds.
                LocalPort++;
                if(LocalPort > 54399)LocalPort=54301;
                IPEndPoint localEP = new IPEndPoint(IPAddress.Parse(Helper.MyIP4), LocalPort);
                Soc.Bind(localEP);
                break;
            }
            catch(Exception)
            {
            }
        }
        // With a null endpoint the socket is only bound (or left unbound) and not connected.
        if(IPE!=null)Soc.Connect(IPE);
    }

    public static bool IsMySubnet(string DomainOrIP)
    {
        // A bare single-label name counts as local, and so does a name whose only dot comes from
        // the DNS suffix. With suffix "corp.local", "printer.corp.local" leaves "printer" and
        // returns true, while "a.b.corp.local" leaves "a.b" and returns false. Reading DnsSuffix
        // can trigger an interface scan.
        if(MySubDomain.Length>0 && DomainOrIP.StartsWith(MySubDomain))return(true);
        if(DomainOrIP.StartsWith("192.168."))return(true);
        if(DomainOrIP.IndexOf(".")==-1)return(true);//No Dot
        if(DnsSuffix.Length>0 && DomainOrIP.ToLower().EndsWith("."+DnsSuffix.ToLower()))
        {
            string testip=DomainOrIP.ToLower().Replace("."+DnsSuffix.ToLower(),"").Trim();
            if(testip.IndexOf(".")==-1)return(true);//No Dot
        }
        return(false);
    }
    public static string ThreeDigitIPAddress(string IP)
    {
        string[] Parts=IP.Split(new Char []{'.'});
        if(Parts.Length!=4)return "";
        return(Parts[0]+"."+Parts[1]+"."+Parts[2]+".");
    }
    public static string RootPath
    {
        get
        {
            // Keeps the path up to the first separator found from index 4 on. For example,
            // "C:\Apps\DnsServer\bin" gives "C:\Apps\", and "/mnt/bin" gives "/mnt/".
            int s=Environment.CurrentDirectory.IndexOf(Path.DirectorySeparatorChar,4);
            // If there is no separator at index 4 or later, IndexOf gives -1 and Substring throws
            // ArgumentOutOfRangeException.
            return(Environment.CurrentDirectory.Substring(0,s)+Path.DirectorySeparatorChar);
        }
    }
    public static void ShowMessage(string Message, string Title, MessageBoxIcon Icon)
    {
        // The box shows on its own thread so the caller is not blocked; the thread gets its own
        // values, so a second call made before it runs does not replace them.
        Thread T=new Thread(()=>ShowMessageNow(Message,Title,Icon));
        T.Start();
    }
    private static void ShowMessageNow(string Message, string Title, MessageBoxIcon Icon)
    {
        MessageBox.Show(Message,Title,MessageBoxButtons.OK, Icon);
    }

    public static string GetSHA1Code(FileInfo Info)
    {
        // A missing file gives "". Otherwise the whole file is read into memory before hashing.
        if(!File.Exists(Info.FullName)) return("");
        byte[] ByteData = File.ReadAllBytes(Info.FullName);
        return(GetSHA1Code(ByteData));
    }
    /// <summary>
    /// One SHA1 instance is shared by every GetSHA1Code overload; its Hash property is read right
    /// after ComputeHash.
    /// </summary>
    static SHA1 SHA1Static=new SHA1CryptoServiceProvider();
    public static bool IsIpv6IPaddress(string Name)
    {
        // Only a character check: the text must contain ':' and use lowercase hex digits, ':' and
        // '%'. "::1" and "fe80::1%3" pass; "FE80::1" fails on uppercase, and IPv4-mapped forms
        // fail on the dot.
        if(Name.Length<2 || Name.IndexOf(":")==-1)return(false);
        string ExtraCharacters="%:0123456789abcdef";
        foreach(char c in Name)
        {
            if(ExtraCharacters.IndexOf(c.ToString())==-1)return false;
        }
        return(true);
    }
    public static bool IsMyMachine(string IP4OR6)
    {
        // Matches whole entries in the address list first, then the primary IPv4, then the
        // full-form IPv6 text.
        if((","+M_AllMyIps+",").IndexOf(","+IP4OR6+",")>-1)return(true);
        if(IP4OR6==MyIP4)return(true);
        if(IsIpv6IPaddress(IP4OR6))
        {
            if(FormatIPv6Address(IP4OR6)==MyIP6)return true;
        }
        return(false);
    }
    /// <summary>
    /// Formats an IPv6 address in its full form with four hex digits per group, dropping any zone index.
    /// </summary>
    public static string FormatIPv6Address (string IP6)
     {
        // The zone index after '%' is dropped first, so "fe80::1%3" becomes
        // "fe80:0000:0000:0000:0000:0000:0000:0001". A 39-character string is eight groups of four
        // plus seven colons and is returned unchanged. Text that does not parse as IPv6 gives "".
        int f=IP6.IndexOf("%");
        if(f>-1)IP6=IP6.Substring(0,f);
        if(IP6.Length==39)return(IP6);//Already there

        string IPSixString="";
        byte[] ipbytes = null;
        System.Net.IPAddress Add;
        if(System.Net.IPAddress.TryParse(IP6, out Add))
        {
            if(Add.AddressFamily == AddressFamily.InterNetworkV6)
            {
                ipbytes = Add.GetAddressBytes();
                IPSixString=
                string.Format("{0:x2}{1:x2}:{2:x2}{3:x2}:{4:x2}{5:x2}:{6:x2}{7:x2}:{8:x2}{9:x2}:{10:x2}{11:x2}:{12:x2}{13:x2}:{14:x2}{15:x2}"
                    , ipbytes[0], ipbytes[1], ipbytes[2], ipbytes[3], ipbytes[4], ipbytes[5]
                        , ipbytes[6], ipbytes[7], ipbytes[8], ipbytes[9]
                        , ipbytes[10], ipbytes[11], ipbytes[12], ipbytes[13]
                        , ipbytes[14], ipbytes[15]);
                return(IPSixString);
            }
        }    
        return("");
    }
    public static string RedirectToProxy(string MachineIP)
    {
        // Reads the proxy addresses from Property.txt, where GetProperty lowercases the names and
        // adds any missing entry with its default.
        string Proxy1=GetProperty("ProxyServer1","127.0.0.1");
        string Proxy2=GetProperty("ProxyServer2","");
        return RedirectToProxy(MachineIP,Proxy1,Proxy2);
    }
    public static string RedirectToProxy(string MachineIP, string Proxy1, string Proxy2)
    {
        //If machine ip 127.0.0.1 use MyIpv4
        if(MachineIP=="127.0.0.1")MachineIP=MyIP4;

        //Use second one if on the same switch as the forwared proxy
        if(Helper.ThreeDigitIPAddress(MachineIP)==Helper.ThreeDigitIPAddress(Proxy1))
            return(Proxy1);
        else
            if(Helper.ThreeDigitIPAddress(MachineIP)==Helper.ThreeDigitIPAddress(Proxy2))
                return(Proxy2);
            else
            {
                //If Proxy1 is a usable address - something over 5 characters
                if(Proxy1.Length>5) return(Proxy1);
                return(Proxy2);
            }
    }
    public static string GetSHA1Code(string Values)
    {
        // ASCII encoding turns each non-ASCII character into '?', so such strings hash as if they
        // held '?'.
        byte[] Data=new System.Text.ASCIIEncoding().GetBytes(Values);
        return(GetSHA1Code(Data));
    }

    public static string GetSHA1Code(byte[] Data)
    {
        // Empty input gives "". Otherwise the result is the 20-byte hash in Base64, which is
        // always 28 characters.
        if(Data.Length==0)return("");
        SHA1Static.ComputeHash(Data);
        return(Convert.ToBase64String(SHA1Static.Hash));
    }
    /// <summary>
    /// Gets the Value for the property with the name from a property file
    /// in the root folder called Property.txt.
    /// </summary>
    public static string GetProperty(string Name, string DefaultValue)
    {
        // Each line of the file holds "name value", split at the first space, with names matched
        // case-insensitively. A missing file is created holding this entry, so the loop below
        // finds it and returns the default.
        Name=Name.ToLower().Trim();
        string PathFile=RootPath+"Property.txt";
        if(!File.Exists(PathFile))
        {
            File.WriteAllText(PathFile,Name+" "+DefaultValue+Environment.NewLine);
        }

        foreach(string Line in File.ReadAllLines(PathFile))
        {
            string[] Ps=Line.Trim().Split(new Char []{' '});
            if(Ps[0].ToLower()==Name)
            {
                return(Line.ChopOffBefore(Name+" ").Trim());
            }
        }
        // An unknown name is added with its default, so later reads, and edits to the file, take
        // effect.
        File.AppendAllText(PathFile,Name+" "+DefaultValue+Environment.NewLine);
        return DefaultValue;
    }
    static CookieContainer CookiesTemp=new CookieContainer();
    public static void ClearCookies()
    {
        // Replaces the shared container that GetWebPage uses when no explicit cookie is passed, so
        // cookies saved earlier are dropped.
        CookiesTemp=new CookieContainer();
    }
    public static string GetWebPage(string Url, string Cookie)
    {
        // Allows redirects, uses no referer, keeps the library's default timeout (a Timeout of 0)
        // and adds no extra header.
        return(GetWebPage(Url, Cookie,"",true,0,""));
    }

    public static string GetDataOnUDPPort(string Server, string Message, int Port)
    {
        // Server must be a literal IPv4 address, since IPAddress.Parse does not resolve names.
        IPEndPoint IPE=new IPEndPoint(IPAddress.Parse(Server), Port);
        Socket Soc=new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        BindToLocalPort(IPE, Soc, Helper.MyIP4, 20);
        Byte[] MB=Encoding.ASCII.GetBytes(Message);
        // Connecting the UDP socket in BindToLocalPort sets the default target for Send. Nothing
        // is read back: the method waits 100 ms, closes the socket and always returns "".
        Soc.Send(MB,SocketFlags.None);
        Thread.Sleep(100);
        Soc.Close();
        return("");
    }
    public static string GetDataOnTCPPort(string Server, string url, int Port)
    {
        string IPE="";
        StringBuilder Results=new StringBuilder();
        TcpClient tcp=null;
        try{
            // Connect to the server
            tcp = new TcpClient(Server, Port);
            // TcpClient resolves Server as a host name or address and connects before anything is
            // written.
            IPE=tcp.Client.RemoteEndPoint.ToString();

        // Get network stream reference and wrap in buffered and text streams
            NetworkStream NS = tcp.GetStream();
            BufferedStream ns = new BufferedStream(NS) ;
            StreamWriter writer = new StreamWriter(ns) ;

        // Write command to server and flush
            writer.WriteLine(url);
            writer.Flush();

        // Read from servers
            StreamReader reader = new StreamReader(ns);
            // Reads lines until the server closes the connection. Any error gives "", not the part
            // read so far.
            while (!reader.EndOfStream)
                Results.AppendLine(reader.ReadLine());
        }
        catch(Exception)
        {
            return("");
        }
        finally
        {
            if(tcp!=null)tcp.Close();
        }
        return(Results.ToString());
    }
    public static string Get4DigitGUID()
    {
        // Takes the first four hex characters of a new GUID, uppercased, plus "_", for example
        // "3F2A_". Only 65536 values are possible, so repeats can occur.
        return(Guid.NewGuid().ToString().Substring(0,4).ToUpper()+"_");
    }
    static DateTime LastTorTestTime=DateTime.Now.AddHours(-1);
    static bool LastTorResult=false;
    public static bool TorIsRunning()
    {
        //Keep last result for 2 Minutes
        if((DateTime.Now-LastTorTestTime).TotalMinutes<2) return(LastTorResult);
		bool TorFound=false;
        bool PrivoxyFound=false;
       		Process[] M_Process=Process.GetProcesses();
		foreach(Process P in M_Process)
		{
		    if(P.ProcessName.ToLower()=="tor")TorFound=true;
		    if(P.ProcessName.ToLower()=="privoxy")PrivoxyFound=true;
		}
        // Returns true only when processes with both names are running. Names are compared in
        // lowercase, and finding the second name alone gives false.
        if(!TorFound)
        {
            LastTorResult=false;
            LastTorTestTime=DateTime.Now;
            return(LastTorResult);
        }
        LastTorResult=PrivoxyFound;
        LastTorTestTime=DateTime.Now;
        return(LastTorResult);
	}



    /// <summary>
    /// A byte is kept if its character, lowercased, appears here, so uppercase letters are kept
    /// through their lowercase forms.
    /// </summary>
    static string SafeValues=" abcdefghijklmnopqrstuvwxyz0123456789!\"£$%^&*()_+=-|<>?:\'#~,./{}[];@~|`";
    public static string CleanData(byte[] MSData, int MaxSize)
    {
        string PostData = "";
        bool PreviousWasCR = false;
        foreach (byte bt in MSData)
        {
            // Each byte maps to the char with the same code, 0 to 255, with no text decoding.
            char Char = (char)bt;//Since byte[] now just bytes
            if(Helper.SafeValues.IndexOf(Char.ToString().ToLower())>-1)
            {
                PostData += Char.ToString();
                PreviousWasCR=false;
            }
            else
                if(bt == 13)
                {
                    // A CR is held back. If a LF follows, the pair becomes Environment.NewLine; a
                    // lone CR or a lone LF is dropped, like any other byte not in the set.
                    PreviousWasCR = true;
                }
                else
                    if(bt == 10 && PreviousWasCR)
                    {//Line Feed + Carage Return
                        PostData += Environment.NewLine;
                    }
                    else
                    {
                        PreviousWasCR=false;
                    }
            // The check runs after appending, so the result can be longer than MaxSize: with
            // MaxSize 10 the loop stops once 11 characters are collected. A MaxSize of 0 or less
            // means no limit.
            if (MaxSize > 0 && PostData.Length > MaxSize)
            {
                break;
            }
        }
        return (PostData);
    }
    public static string GetHost(string Url)
    {
        try
        {
            // WebRequest.Create parses the URL. A URL without a scheme, or any other parse
            // failure, gives "".
            HttpWebRequest	HttpWReq = (HttpWebRequest)WebRequest.Create(Url);
            return(HttpWReq.Address.Host);
        }
        catch
        {
            return("");
        }
    }
    public static string GetWebPage(string Url, string Cookie, string Referer, bool AllowAutoRedirect, int Timeout, string AddHeadder)
    {
        if(!Url.ToLower().StartsWith("http"))Url="http://"+Url;

        // To Store the received data.
        StringBuilder Data	=	new StringBuilder();
        int i=0;
        byte[] Blockdata = new byte[8192];
        HttpWebRequest HttpWReq=null;
        HttpWebResponse HttpWResp=null;

        Stream				RespStream	=	null;
        try
        {

            HttpWReq = (HttpWebRequest)WebRequest.Create(Url);
            // Timeout is in milliseconds; 0 or less keeps the library default.
            if(Timeout>0)HttpWReq.Timeout=Timeout;
            HttpWReq.AllowAutoRedirect=AllowAutoRedirect;
            if(AddHeadder.Length>0 && AddHeadder.IndexOf(":")>-1)
            {
                // The header is split at ':' into a name and a value. "HideMe:true" adds header
                // HideMe with value "true"; anything after a second ':' is lost.
                HttpWReq.Headers.Add(AddHeadder.Split(new Char [] {':'})[0], AddHeadder.Split(new Char [] {':'})[1]);
            }
            HttpWReq.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)";

            // An explicit cookie string replaces the shared container, so cookies in the response
            // are not kept for later calls.
            if(Cookie.Length>0)HttpWReq.Headers.Add("Cookie",Cookie);
            else HttpWReq.CookieContainer=CookiesTemp;
            if(Referer.Length>0) HttpWReq.Referer=Referer;

            HttpWReq.Headers.Add("Accept-Language","en-US");

            // HttpWebRequest throws WebException for error status codes, so those responses also
            // end in the catch and give "".
            HttpWResp = (HttpWebResponse)HttpWReq.GetResponse();
            RespStream	=	 HttpWResp.GetResponseStream();
            string Message=null;
            i=0;
            // Perform Get operation till all the data loaded.
            do
            {
                i=RespStream.Read(Blockdata, 0, Blockdata.Length);
                // Append the data received in the buffer to the Data.
                if (i != 0)
                {
                    // Each block is decoded as ASCII on its own, so non-ASCII bytes come out as
                    // '?'.
                    Message=Encoding.ASCII.GetString(Blockdata, 0, i);
                    Data.Append(Message);
                }
            } while (i>0); // if i==0 all the data has been recieved
            RespStream.Close();
        }
        catch(System.Exception)
        {
            if(HttpWResp!=null)HttpWResp.Close();
            return("");
        }

        return(Data.ToString().Trim());
    }
    public static bool AllwaysAllowHosts(string Host)
    {
        // Matching is case-sensitive and mostly by prefix, so a host such as "myip.lan" also
        // matches.
        if(Host=="mypublicip" || Host.StartsWith("mypublicip."))return(true);
        if(Host=="myip" || Host.StartsWith("myip."))return(true);
        if(Host.StartsWith("api.wipmania.com") ||Host.StartsWith("dazzlepod.com"))return(true);
        if(Host.StartsWith("whois.")||Host.StartsWith("www.whois.")||Host.StartsWith("www.ipvoid.com")
            ||Host.StartsWith("www.tcpiputils.com"))return(true);
        if(Host.StartsWith("myproxy.")|| Host.StartsWith("checkip.dyndns.org"))return(true);
        return(false);
    }
    public static long SubNetSize(int Size)
    {
        // Returns the number of addresses in an IPv4 block of the given prefix length, 2 to the
        // power (32 - Size): 24 gives 256 and 8 gives 16777216. Only lengths 6 to 29 are covered;
        // any other value gives 0.
        if(Size==16)return(65536);//255.255.0.0
        if(Size==17)return(32768);
        if(Size==18)return(16384);
        if(Size==19)return(8192);
        if(Size==20)return(4096);
        if(Size==21)return(2048);
        if(Size==22)return(1024);
        if(Size==23)return(512);
        if(Size==24)return(256);
        if(Size==25)return(128);
        if(Size==26)return(64);
        if(Size==27)return(32);
        if(Size==28)return(16);
        if(Size==29)return(8);

        if(Size==6)return(67108864);
        if(Size==7)return(33554432);
        if(Size==8)return(16777216);
        if(Size==9)return(8388608);
        if(Size==10)return(4194304);
        if(Size==11)return(2097152);
        if(Size==12)return(1048576);
        if(Size==13)return(524288);
        if(Size==14)return(262144);
        if(Size==15)return(131072);
        return(0);
    }
    public static long IPtoLonger(string IP)
    {
        // Anything from the first ':' is cut off so an address with a port still converts.
        string NoPort=IP.ChopOffAfter(":");
        string[] Ps = NoPort.Split( new Char [] { '.' });
        // Text that is not four dot-separated parts, or that ends with a dot, gives 0. A part that
        // is not a number makes long.Parse throw FormatException.
        if(Ps.Length!=4 || IP.EndsWith("."))return(0);
        long I1 = long.Parse( Ps[0] );
        long I2 = long.Parse( Ps[1] );
        long I3 = long.Parse( Ps[2] );
        long I4 = long.Parse( Ps[3] );
        return(16777216*I1 + 65536*I2 + 256*I3 + I4);
    }
    public static string Long2IP(long Number)
    {
        long O4=(Number/16777216)%256;
        long O3=(Number/65536)%256;
        long O2=(Number/256)%256;
        long O1=(Number)%256;
        return(O4+"."+O3+"."+O2+"."+O1);
    }
    static long MCastFrom=0; 
    static long MCastTo=0;
    public static bool IsMuiltiCast(string IP)
    {
        if(MCastFrom==0)
        {
            MCastFrom=IPtoLonger("224.0.0.0");
            MCastTo=IPtoLonger("239.255.255.255");
        }
        long Con=IPtoLonger(IP);
        // Text that fails to convert gives 0, which lies below the range and returns false.
        if(MCastFrom > Con || MCastTo < Con)return(false);
        return(true);
    }
    static long MReservedFrom=0;
    static long MReservedTo=0;
    static long MReserved172From=0;
    static long MReserved172To=0;
    public static bool IsReserved(string IP)
    {
        if(MReservedFrom==0 )
        {
            MReservedFrom=IPtoLonger("240.0.0.0");
            MReservedTo=IPtoLonger("254.255.255.254");
            MReserved172From=IPtoLonger("172.16.0.0");
            MReserved172To=IPtoLonger("172.31.255.255");

        }
        long Con=IPtoLonger(IP);
        if(MReserved172From <= Con && MReserved172To >= Con)return true;
        if(MReservedFrom > Con || MReservedTo < Con)return(false);
        return(true);
    }    
    public static bool IsIP4Address(string Host)
    {
        if(Host.Split(new Char [] {'.'}).Length!=4 || Host.Length>23 || Host.ToLower().IndexOf(".com")>1)return(false);
        Host=Extentions.ChopOffAfter(Host,":");
        if(Host.Length > 15)return false;
        IPAddress Add;
        return(IPAddress.TryParse(Host, out Add));
    }

    static string CorruptNumbers="987654321098765432109876543210987654321098765432109876543210";
    static string CorruptLetters="ZYXWVUTSRQPONMLKJIHGFEDCBAZABCDEFGHIJ";
    static string CorruptHex="FEDCBAFEDCBAFEDCBAFEDCBAFEDCBAFEDCBAFEDCBAFEDCBCDEFGHIJK";
    public static string CorruptTheNumbers(string Value)
    {
        int DayOfWeek=DayOfWeekasInt();

        string NewValue="";
        foreach(char c in Value)
        {
            // For a digit with value d the index is Hour + day number + d, because c - 48 equals
            // d. The largest index is 23 + 6 + 9 = 38, inside the 60-character table. The result
            // therefore changes with the hour and the weekday.
            if(c >= '0' && c <= '9')NewValue+=Helper.CorruptNumbers[-48+DateTime.Now.Hour+DayOfWeek+c];
            else NewValue+=c.ToString();
        }
        return(NewValue);
    }
    private static int DayOfWeekasInt()
    {
        // Monday is 0 through Saturday as 5, and Sunday is 6.
        if(DateTime.Now.DayOfWeek==DayOfWeek.Monday)return(0);
        if(DateTime.Now.DayOfWeek==DayOfWeek.Tuesday)return(1);
        if(DateTime.Now.DayOfWeek==DayOfWeek.Wednesday)return(2);
        if(DateTime.Now.DayOfWeek==DayOfWeek.Thursday)return(3);
        if(DateTime.Now.DayOfWeek==DayOfWeek.Friday)return(4);
        if(DateTime.Now.DayOfWeek==DayOfWeek.Saturday)return(5);
        return(6);
    }
    public static string CorruptValue(string Value)
    {
        int DayOfWeek=DayOfWeekasInt();
        // Values shorter than three characters are returned unchanged.
        if(Value.Length < 3)return(Value);
        string NewValue="";
        int NumberCount=0;
        int Count=0;
        foreach(char c in Value)
        {
            Count++;
            // Only ASCII letters and digits are replaced, and only while fewer than three have
            // been replaced, or at positions 10 and 20 counting from 1. In "AB-12345" only A, B
            // and 1 change. Letters get a table character picked by hour and weekday alone, not by
            // the letter itself; lowercase input uses the next table position, lowercased.
            if(c >= '0' && c <= '9'&& (NumberCount < 3 || Count==10 || Count==20))
            {
                NewValue+=Helper.CorruptNumbers[-48+DateTime.Now.Hour+DayOfWeek+c];
                NumberCount++;
            }
            else
                if(c>='A' && c<= 'F' && (NumberCount < 3|| Count==10 || Count==20))
                {
                    NewValue+=Helper.CorruptHex[DateTime.Now.Hour+DayOfWeek];
                    NumberCount++;
                }
                else
                    if(c>='G' && c<= 'Z' && (NumberCount < 3|| Count==10 || Count==20))
                    {
                        NewValue+=Helper.CorruptLetters[DateTime.Now.Hour+DayOfWeek];
                        NumberCount++;
                    }
                    else
                        if(c>='a' && c<= 'f' && (NumberCount < 3|| Count==10 || Count==20))
                        {
                            NewValue+=Helper.CorruptHex[DateTime.Now.Hour+1+DayOfWeek].ToString().ToLower();
                            NumberCount++;
                        }
                        else
                            if(c>='g' && c<= 'z' && (NumberCount < 3 || Count==10 || Count==20))
                            {
                                NewValue+=Helper.CorruptLetters[DateTime.Now.Hour+1+DayOfWeek].ToString().ToLower();
                                NumberCount++;
                            }
                            else NewValue+=c.ToString();
        }
        return(NewValue);
    }

    public static void AddToMyIPs(string IP4or6, bool IsDnsEligible)
    {
        //Return if already set
        string IP=IP4or6.Trim();
        // A zone index after '%' is removed before the duplicate check.
        int Nad=IP.IndexOf("%");
        if(Nad>-1)IP=IP.Substring(0,Nad);
        if(M_AllMyIps.Length>0 && (","+M_AllMyIps+",").IndexOf(","+IP+",")>-1)return;
        // Only IPv4 addresses marked DNS-eligible are added, as a comma-separated list.
        if (IsIP4Address(IP) && IsDnsEligible)
        {
           
            if (M_AllMyIps.Length == 0)
            {
                M_AllMyIps = IP;
            }
            else
            {
                M_AllMyIps += ("," + IP);
            }
        }
    }

    public static string GetDnsSuffix()
    {
        // The address list is rebuilt from scratch on every scan. M_MyIP4 is not cleared, so an
        // address found earlier stays unless this scan replaces it.
        M_AllMyIps="";

        string IPv4="";
        NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

        foreach (NetworkInterface nic in nics)
        {
            IPInterfaceProperties ipp = nic.GetIPProperties();
            if(ipp.DnsSuffix.Length>0)
            {
                // When several interfaces have a suffix, the last one scanned sets the suffix and
                // the original DNS address. Interfaces without a suffix report their first
                // non-zero gateway instead.
                M_DnsSuffix=ipp.DnsSuffix;
                if(ipp.DnsAddresses.Count>0)OriginalDnsIPAddress=ipp.DnsAddresses[0].ToString();
            }
			else
				if(ipp.GatewayAddresses.Count>0)
				{
					string IPTemp=ipp.GatewayAddresses[0].Address.ToString();
					if(IPTemp!="0.0.0.0" && M_DhcpServer.Length==0)M_DhcpServer=IPTemp;
					if(IPTemp!="0.0.0.0")GateWayIP=IPTemp;
				}


            foreach (UnicastIPAddressInformation addr in ipp.UnicastAddresses)
            {
                AddToMyIPs(addr.Address.ToString(), addr.IsDnsEligible);
                

                if(addr.Address.ToString().StartsWith("192.168."))
                {
                    if(addr.IsDnsEligible)M_MyIP4=addr.Address.ToString();//Prefare the internal DHCP Address as the DNS Address
                    else if(M_MyIP4.Length==0)M_MyIP4=addr.Address.ToString();
                }
                else
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork && addr.Address.ToString() != "127.0.0.1")
                    {
                        IPv4 = addr.Address.ToString();
                    }
            }
            if(ipp.DhcpServerAddresses.Count>0)
            {
                foreach (UnicastIPAddressInformation addr in ipp.UnicastAddresses)
                {
                    // An interface that has a DHCP server overrides the earlier choice with its
                    // last IPv4 address.
                    if(IsIP4Address(addr.Address.ToString()))M_MyIP4= addr.Address.ToString();
                }

                DhcpServerIP=ipp.DhcpServerAddresses[0].ToString();
                if(DhcpServerIP!="0.0.0.0")M_DhcpServer=DhcpServerIP;

            }
       }
 
        if(M_MyIP4.Length==0)M_MyIP4=IPv4;
        if(M_MyIP4.Length>0)MySubDomain=ThreeDigitIPAddress(M_MyIP4);

        string D=M_MyIP4.ChopOffAfter(".")+".";
        if(DhcpServerIP.StartsWith(D))
            MySubDomain=ThreeDigitIPAddress(DhcpServerIP);
        else if(OriginalDnsIPAddress.StartsWith(D))
            MySubDomain=ThreeDigitIPAddress(OriginalDnsIPAddress);
        else if(GateWayIP.StartsWith(D))
            MySubDomain=ThreeDigitIPAddress(GateWayIP);
        else if(DhcpServerIP.Length>0 && !DhcpServerIP.StartsWith("0."))
            MySubDomain=ThreeDigitIPAddress(DhcpServerIP);
        else if(OriginalDnsIPAddress.Length>0 && !OriginalDnsIPAddress.StartsWith("0."))
            MySubDomain=ThreeDigitIPAddress(OriginalDnsIPAddress);
        else if(GateWayIP.Length>0 && !GateWayIP.StartsWith("0."))
            MySubDomain=ThreeDigitIPAddress(GateWayIP);
        else if(M_MyIP4.Length>0)MySubDomain=ThreeDigitIPAddress(M_MyIP4);
        // "Unknown" keeps the DnsSuffix getter from rescanning, since it scans only while the
        // field is null.
        if(M_DnsSuffix==null)M_DnsSuffix="Unknown";
        return M_DnsSuffix;
	}


    public static bool IsMyIP(string IP)
    {
        // Reading DnsSuffix scans only if no suffix is stored yet, so an empty list does not
        // always lead to a rescan.
        if(M_AllMyIps.Length==0){string X=DnsSuffix; }//Run once
        string Temp=IP.Split(new char[]{':'})[0];//Remove port on bind address
        if(Temp==MyIP4)return(true);
        return((","+M_AllMyIps+",").IndexOf(","+Temp+",")>-1);
    }

    public static string AllMyIps
    {
        get { return M_AllMyIps; }
        // Replaces the comma-separated list that IsLocalMachine, IsMyMachine and IsMyIP match
        // against; the next GetDnsSuffix run rebuilds it.
        set { M_AllMyIps = value; }
    }
}
