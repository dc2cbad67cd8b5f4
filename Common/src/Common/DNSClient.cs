/*
 * Sends one DNS question over UDP to a given server and reads the first usable answer from the
 * reply. It asks for an A record when the input is a name, and for a PTR record when
 * Helper.IsIP4Address accepts it. DNSLookup builds the packet with MakeQuery and WriteName, sends
 * it up to Tries times on one connected socket, and hands the first datagram to ReadReply, which
 * walks it with ReadName and fills a DNSLookup result. When every try times out, a background
 * thread can keep the socket open for a late reply and report it through a DelLateReply callback.
 * Start must be called for that late wait to happen, and Stop closes every socket still waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Common
{
    /// <summary>
    /// Carries one lookup's input and outcome; the constructor fills the side that was asked, and
    /// ReadReply fills the other side when an answer matches.
    /// </summary>
    public class DNSLookup
    {
        public string IP = "";
        public string Host = "";
        /// <summary>
        /// The upstream server's reply as it came, or null when none came.
        /// </summary>
        public byte[] Reply = null;
        /// <summary>
        /// Stays empty on success; otherwise holds the socket error, the no-reply text, or the
        /// reason ReadReply found no answer.
        /// </summary>
        public string ErrorMessage = "";
        /// <summary>
        /// Chooses what ReadReply accepts: a PTR answer when true, a 4-byte A answer when false.
        /// </summary>
        internal bool Reverse = false;

        public DNSLookup(string host, string ip, bool reverse)
        {
            Host = host;
            IP = ip;
            Reverse = reverse;
        }
    }

    /// <summary>
    /// Asks an upstream DNS server over UDP: an A record for a name, a PTR record for an IPv4 text.
    /// </summary>
    public static class DNSClient
    {
        /// <summary>
        /// Called on a background thread with the late reply's IP, host, raw bytes and whether the
        /// lookup was reverse.
        /// </summary>
        public delegate void DelLateReply(string IP, string Host, byte[] Reply, bool ReverseLookup);
        /// <summary>
        /// Wait for each try in DNSLookup; with 3 tries a caller can be held about 3 × 2000 = 6000
        /// ms before giving up.
        /// </summary>
        public static int WaitMilliseconds = 2000;
        /// <summary>
        /// The single extra wait made by WaitLate once all tries have failed.
        /// </summary>
        public static int LateWaitMilliseconds = 10000;
        /// <summary>
        /// Late waits start only while this is true, and WaitLate drops a late answer that arrives
        /// after Stop.
        /// </summary>
        static bool Running = false;
        /// <summary>
        /// Sockets handed to WaitLate threads, kept so Stop can close them; its lock also guards
        /// NextID.
        /// </summary>
        static List<Socket> LateSockets = new List<Socket>();
        /// <summary>
        /// Random starting query ID from 1 to 65534, since Next's upper bound is exclusive; each
        /// lookup takes the next one, wrapping from 65535 to 0.
        /// </summary>
        static ushort NextID = (ushort)new Random().Next(1, 65535);

        public static void Start()
        {
            Running = true;
        }

        public static void Stop()
        {
            Running = false;
            // Closing the late sockets makes their blocked Receive calls throw, so the WaitLate
            // threads end.
            ResizeLookups(true);
        }

        /// <summary>
        /// With true, drops the lookups still waiting for a late reply; finished ones drop
        /// themselves.
        /// </summary>
        public static void ResizeLookups(bool ClearAll)
        {
            // False does nothing.
            if (!ClearAll) return;
            lock (LateSockets)
            {
                // A socket may already have been closed by its own WaitLate thread; that error is
                // ignored.
                foreach (Socket S in LateSockets) try { S.Close(); } catch (Exception) { }
                LateSockets.Clear();
            }
        }

        /// <summary>
        /// Always returns a result at once; on the late path the caller gets the "No reply" error
        /// now and may get the answer later through LateReply.
        /// </summary>
        public static DNSLookup DNSLookup(string HostOrIP, string ServerIP, int ServerPort, DelLateReply LateReply, int Tries, bool WaitForLateReply)
        {
            bool Reverse = Helper.IsIP4Address(HostOrIP);
            DNSLookup Result = Reverse ? new DNSLookup("", HostOrIP, true) : new DNSLookup(HostOrIP, "", false);
            ushort ID;
            // Taken under the lock so concurrent lookups get distinct IDs.
            lock (LateSockets) { ID = NextID++; }
            string QName = Reverse ? ReverseName(HostOrIP) : HostOrIP;
            // Query type 12 asks for a PTR record, 1 for an A record.
            byte[] Query = MakeQuery(ID, QName, Reverse ? 12 : 1);
            Socket Soc = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                // Connecting the UDP socket makes Receive accept only datagrams from that server.
                Soc.Connect(new IPEndPoint(IPAddress.Parse(ServerIP), ServerPort));
                Soc.ReceiveTimeout = WaitMilliseconds;
                byte[] Buf = new byte[4096];
                // A Tries value of zero or less still makes one attempt.
                for (int Try = 0; Try < Math.Max(1, Tries); Try++)
                {
                    // The same query and ID go out on every try, so a reply to an earlier try is
                    // also taken by a later Receive.
                    Soc.Send(Query);
                    try
                    {
                        // A timeout after WaitMilliseconds throws SocketException, which is caught
                        // below so the loop moves on to the next try.
                        int Length = Soc.Receive(Buf);
                        byte[] Reply = new byte[Length];
                        Buffer.BlockCopy(Buf, 0, Reply, 0, Length);
                        // Whatever datagram arrives is taken as the answer; ReadReply sets
                        // ErrorMessage when it finds no usable record.
                        ReadReply(Reply, Result);
                        Soc.Close();
                        return Result;
                    }
                    catch (SocketException)
                    {
                    }
                }
                Result.ErrorMessage = "No reply from " + ServerIP + ":" + ServerPort;
                // Only on this path does the socket stay open; from here WaitLate owns it and
                // closes it.
                if (WaitForLateReply && LateReply != null && Running)
                {
                    lock (LateSockets) { LateSockets.Add(Soc); }
                    Thread TH = new Thread(() => WaitLate(Soc, HostOrIP, Reverse, LateReply));
                    TH.IsBackground = true;
                    TH.Start();
                    return Result;
                }
            }
            catch (Exception Ex)
            {
                Result.ErrorMessage = Ex.Message;
            }
            // Reached after an exception, or when no late wait was started.
            Soc.Close();
            return Result;
        }

        /// <summary>
        /// Makes one more Receive on the lookup's socket; any error, including the close done by
        /// Stop, ends the wait silently. The callback fires only when the reply held a matching
        /// record, that is when both IP and Host are filled.
        /// </summary>
        static void WaitLate(Socket Soc, string HostOrIP, bool Reverse, DelLateReply LateReply)
        {
            try
            {
                Soc.ReceiveTimeout = LateWaitMilliseconds;
                byte[] Buf = new byte[4096];
                int Length = Soc.Receive(Buf);
                byte[] Reply = new byte[Length];
                Buffer.BlockCopy(Buf, 0, Reply, 0, Length);
                DNSLookup Late = Reverse ? new DNSLookup("", HostOrIP, true) : new DNSLookup(HostOrIP, "", false);
                ReadReply(Reply, Late);
                if (Running && Late.IP.Length > 0 && Late.Host.Length > 0) LateReply(Late.IP, Late.Host, Reply, Reverse);
            }
            catch (Exception)
            {
            }
            lock (LateSockets) { LateSockets.Remove(Soc); }
            try { Soc.Close(); } catch (Exception) { }
        }

        /// <summary>
        /// The in-addr.arpa name of an IPv4 text.
        /// </summary>
        public static string ReverseName(string IP)
        {
            // Reverses the four parts, so a.b.c.d gives d.c.b.a.in-addr.arpa; with fewer than four
            // dot-separated parts the indexing throws.
            string[] P = IP.ChopOffAfter(":").Split('.');
            return P[3] + "." + P[2] + "." + P[1] + "." + P[0] + ".in-addr.arpa";
        }

        internal static byte[] MakeQuery(ushort ID, string Name, int Type)
        {
            MemoryStream MS = new MemoryStream();
            // ID goes high byte first, so 0x1234 is written as 0x12, 0x34.
            MS.WriteByte((byte)(ID >> 8)); MS.WriteByte((byte)ID);
            MS.WriteByte(1); MS.WriteByte(0);      // recursion desired
            MS.WriteByte(0); MS.WriteByte(1);      // one question
            // Answer, authority and additional counts, all zero.
            MS.Write(new byte[6], 0, 6);
            WriteName(MS, Name);
            // Type is written as a big-endian 16-bit value with a zero high byte, so only types
            // below 256 fit.
            MS.WriteByte(0); MS.WriteByte((byte)Type);
            MS.WriteByte(0); MS.WriteByte(1);      // class IN
            return MS.ToArray();
        }

        /// <summary>
        /// Writes a name as DNS labels, ending with the empty label.
        /// </summary>
        public static void WriteName(Stream MS, string Name)
        {
            foreach (string Label in Name.TrimEnd('.').Split('.'))
            {
                if (Label.Length == 0) continue;
                byte[] B = Encoding.ASCII.GetBytes(Label);
                MS.WriteByte((byte)B.Length);
                MS.Write(B, 0, B.Length);
            }
            MS.WriteByte(0);
        }

        /// <summary>
        /// Reads a name at Offset, following compression pointers; Offset moves past the name.
        /// </summary>
        public static string ReadName(byte[] Data, ref int Offset)
        {
            StringBuilder Name = new StringBuilder();
            int Pos = Offset;
            // After the first pointer, Offset stays just past that pointer, because the rest of
            // the name lies elsewhere in the packet.
            bool Jumped = false;
            // The cap counts labels and pointers together, so a pointer loop, or a name of more
            // than 64 parts, ends in the exception below.
            for (int Hops = 0; Hops < 64; Hops++)
            {
                int Len = Data[Pos];
                // Top two bits set mark a pointer, and the other 14 bits give an offset from the
                // packet start; for example, C0 0C points to byte 12, the first question's name.
                if ((Len & 0xC0) == 0xC0)
                {
                    if (!Jumped) Offset = Pos + 2;
                    Pos = ((Len & 0x3F) << 8) | Data[Pos + 1];
                    Jumped = true;
                    continue;
                }
                if (Len == 0)
                {
                    if (!Jumped) Offset = Pos + 1;
                    return Name.ToString();
                }
                if (Name.Length > 0) Name.Append('.');
                // Reading past the array end throws, and ReadReply catches that as a malformed
                // reply.
                Name.Append(Encoding.ASCII.GetString(Data, Pos + 1, Len));
                Pos += Len + 1;
            }
            throw new InvalidDataException("Name loops");
        }

        /// <summary>
        /// Stops at the first answer record of the wanted type and steps over records of any other
        /// type.
        /// </summary>
        static void ReadReply(byte[] Reply, DNSLookup Result)
        {
            // Kept even when parsing fails, so callers and the late callback always get the raw
            // bytes.
            Result.Reply = Reply;
            try
            {
                // Response code is the low four bits of header byte 3.
                int RCode = Reply[3] & 0x0F;
                int QCount = (Reply[4] << 8) | Reply[5];
                int ACount = (Reply[6] << 8) | Reply[7];
                int Offset = 12;
                // Each question is a name followed by a 2-byte type and a 2-byte class.
                for (int i = 0; i < QCount; i++) { ReadName(Reply, ref Offset); Offset += 4; }
                for (int i = 0; i < ACount; i++)
                {
                    ReadName(Reply, ref Offset);
                    int Type = (Reply[Offset] << 8) | Reply[Offset + 1];
                    // After the name come type (2 bytes), class (2), TTL (4) and data length (2),
                    // so the length sits at Offset+8 and the data at Offset+10.
                    int Length = (Reply[Offset + 8] << 8) | Reply[Offset + 9];
                    int Data = Offset + 10;
                    // Offset moves past the whole record before the match is checked, so a skipped
                    // record never throws off the walk.
                    Offset = Data + Length;
                    if (Type == 1 && Length == 4 && !Result.Reverse)
                    {
                        // Data bytes a b c d become the text "a.b.c.d".
                        Result.IP = Reply[Data] + "." + Reply[Data + 1] + "." + Reply[Data + 2] + "." + Reply[Data + 3];
                        return;
                    }
                    if (Type == 12 && Result.Reverse)
                    {
                        // PTR data is itself a name and may be compressed, so ReadName reads it
                        // starting at Data.
                        Result.Host = ReadName(Reply, ref Data);
                        return;
                    }
                }
                // Reached when no answer matched, for example when the answer section is empty;
                // code 3 is the DNS code for a name that does not exist.
                Result.ErrorMessage = RCode == 3 ? "Name not found" : "No answer (code " + RCode + ")";
            }
            catch (Exception)
            {
                // Any index error, or a looping name, lands here.
                Result.ErrorMessage = "Malformed reply";
            }
        }
    }
}
