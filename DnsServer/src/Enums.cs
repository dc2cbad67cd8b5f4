/*
 * Declares the shared state, rule and lookup-kind enums and the callback signature that receives a
 * TcpClient. Because LookupTypes values are stored as numbers, renumbering its members would
 * change how saved entries read back.
 */
using System.Net.Sockets;

namespace DnsServer
{
    public enum SessionState
    {
        None, Start, Hit, Done, Error, Late, Block, Redirect,
        R_Hit, R_Done, R_Error, R_Block, R_BlockTime,
        BlockTime, Block_Whois, RedirectTime, Bound, FakeDNSReply, Tor_Network,
        ServerMsg, ServerError,
        Allow, DomainAlias, HitPlus, IP, IP3Try, IP4Try, Miss, RedirectIP, RedirectProxy,
        RevBlock, RevHit, RevIP, RevRedirect, TCPTry, TimeAllow, VeryNew,
        WhoisIP, WhoisLocal, WhoisRedirect, WhoisRedirect2
    }

    public enum Rules { None, Off, Allow, Allow_All, Block, Redirect, Whois }

    /// <summary>
    /// Stored as numbers in CacheLookup.xml.
    /// </summary>
    public enum LookupTypes { None = 0, IP = 1, Local = 2, Reverse = 3 }

    /// <summary>
    /// Handlers with this shape take one TcpClient and return nothing.
    /// </summary>
    public delegate void DelTcpListen(TcpClient Client);
}
