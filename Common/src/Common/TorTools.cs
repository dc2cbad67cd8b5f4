using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Data;
using System.Net;
using System.Net.Sockets;

namespace Common {
  public static class TorTools {
    /// <summary>
    /// Starts an hour in the past so the first TorIsRunning call always scans processes instead of
    /// returning the cached false.
    /// </summary>
    static DateTime LastTorTestTime = DateTime.Now.AddHours(-1);
        static bool LastTorResult = false;
        static int TorRequestCount = 0;
        static DateTime LastTorNewIdentity = DateTime.Now;

    public static bool TorIsRunning(int NewIdentityCount = 0){
        if (NewIdentityCount > 0) {
          TimeSpan ts = DateTime.Now - LastTorNewIdentity;
          TorRequestCount++;
          // A new identity needs more calls than the threshold, a running Tor at the last check,
          // and over 30 seconds since the previous one; with a threshold of 10 it first fires on
          // the 11th call.
          if (TorRequestCount > NewIdentityCount && LastTorResult && ts.TotalSeconds > 30){
                        NewTorIdentity();
                    }
        }
        if ((DateTime.Now - LastTorTestTime).TotalMinutes < 2) return LastTorResult;
        bool TorRunning = false;
        bool TorPrivoxyRunning = false;

        foreach (Process p in Process.GetProcesses()) {
          if (p.ProcessName.ToLower() == "tor") TorRunning = true;
          if (p.ProcessName.ToLower() == "privoxy") TorPrivoxyRunning = true;
        }

        // True only when both a tor and a privoxy process were seen; names compare ignoring case.
        LastTorResult = ( !TorRunning ? false : TorPrivoxyRunning) ;
        LastTorTestTime = DateTime.Now;
        return LastTorResult;
    }
    public static bool NewTorIdentity() {
       LastTorNewIdentity = DateTime.Now;
       TorRequestCount = 0;
       return SendTorSignal("NEWNYM");
    }
    public static bool SendTorSignal(string Signal){
      bool Result = false;

      IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 9051);
      Socket socket = new Socket(ipEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
      byte[] Buffer = new byte[1024];
      try {

       socket.Connect(ipEndPoint);
       // Authenticates with no password. Each reply is judged by a single Receive of up to 1024
       // bytes that must start with 250 OK, and any exception leaves Result false.
       socket.Send(System.Text.Encoding.ASCII.GetBytes("AUTHENTICATE " + Environment.NewLine));
       int iRx = socket.Receive(Buffer); //blocked
       string Temp = System.Text.Encoding.UTF8.GetString(Buffer, 0, iRx);
       if (Temp.ToUpper().StartsWith("250 OK")) {
         socket.Send(System.Text.Encoding.ASCII.GetBytes("SIGNAL " + Signal + Environment.NewLine));
         iRx = socket.Receive(Buffer); //blocked
          Temp = System.Text.Encoding.UTF8.GetString(Buffer, 0, iRx);
          if (Temp.ToUpper().StartsWith("250 OK")) Result = true;
       }
      } catch {
      }
      if (socket.Connected) socket.Shutdown(SocketShutdown.Both);
      socket.Close();

   return Result;

    }

  }
}
