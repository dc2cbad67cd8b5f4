/*
 * Maps a client IP or machine name to a time-window action and flags, read from an XML table.
 * LoadData builds the in-memory schedule list from that file, writing a one-row default when it is
 * absent, and the lookups call it on first use. GetTimeAction walks the schedules and caches its
 * answer per machine name for five minutes. SaveData normalizes actions, rewrites the file,
 * reloads it and clears that cache.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Data;
using System.Globalization;


public static class TimeSchedules {
  public static string ChopOffAfter(string Value, string After)
  {
    int i = Value.ToUpper().IndexOf(After.ToUpper());
    if (i > -1){
      return Value.Substring(0,i);
    } else return Value;
  }

  public static Dictionary<string, string> GetMachineIPs(){
    // Keys compare ignoring case, so IPs that differ only in case collapse to the first schedule's
    // machine name.
    Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    if (Schedules == null) {
     LoadData();
    } else if (LoadingData){
      // A load in progress still leaves the previous Schedules in place, since LoadData swaps the
      // dictionary only when it is done.
      System.Threading.Thread.Sleep(500);
    }

    foreach (TimeSchedule ts in Schedules.Values) {
      if (!d.ContainsKey(ts.IP)){
        d.Add(ts.IP, ts.MachineName);
      }
    }
    return d;
  }
  public static  ScheduleActions GetTimeAction(string IP, string MachineName, bool UseTimeSchedules, ref string Flags)
  {
    if (!UseTimeSchedules) return ScheduleActions.Off;
    // Drops any port suffix so the IP can match the bare addresses stored in schedules.
    IP = ChopOffAfter(IP, ":");

    if (Schedules == null) {
      LoadData();
    } else if (LoadingData){
      System.Threading.Thread.Sleep(500);
    }
    MachineName = MachineName.ToLower().Trim();
    // The cache fields are read and written together under the lock, so each caller gets the
    // answer for its own machine.
    lock (CacheLock) {
      // The cache is keyed on machine name alone, so a different IP for the same machine gets the
      // cached answer until the five minutes set below run out.
      if (MachineName == LastMachineName && DateTime.Now < LastReloadTime) {
        Flags = LastFlags;
        return LastScheduleActions;
      }
      LastReloadTime = DateTime.Now.AddMinutes(5);
      // The first schedule giving an action other than None or Off wins; Flags is only written
      // when one does.
      foreach (TimeSchedule ts in Schedules.Values) {
        ScheduleActions sa = ts.TimeAction(IP, MachineName);
        if (sa != ScheduleActions.None && sa != ScheduleActions.Off){
          Flags = ts.Flags;
          LastFlags = ts.Flags;
          LastMachineName = MachineName;
          LastScheduleActions = sa;
          return sa;
        }
      }
      LastFlags = "";
      LastMachineName = MachineName;
      LastScheduleActions = ScheduleActions.None;
      return ScheduleActions.None;
    }
  }
  static Dictionary<string, TimeSchedule> Schedules = null;
  static bool LoadingData = false;
  static readonly object LoadLock = new object();
  static readonly object CacheLock = new object();
  static string LastMachineName = "";
  static string LastFlags = "";
  static ScheduleActions LastScheduleActions = ScheduleActions.None;
  static DateTime LastReloadTime = DateTime.Now;

  public static void SaveData(DataTable DT){

   // Clearing the cached machine name forces the next GetTimeAction to walk the schedules again.
   LastMachineName = "";
   LastScheduleActions = ScheduleActions.None;

   foreach (DataRow DR in DT.Rows) {
     ScheduleActions SA = ScheduleActions.None;
     try {
       // Rows whose Action is not a ScheduleActions name are rewritten as None before the table is
       // saved.
       SA = (ScheduleActions)Enum.Parse(typeof(ScheduleActions), DR["Action"].ToString());
     } catch {
      DR["Action"] ="None";
     }
   }

    // Written with its schema so that ReadXml in LoadData gets decimal time columns back for the
    // casts there.
    DT.WriteXml(FileName, XmlWriteMode.WriteSchema);
    System.Threading.Thread.Sleep(500);
    LoadData();

   // Cleared again because a lookup during the reload could have refilled the cache from the old
   // schedules.
   LastMachineName = "";
   LastScheduleActions = ScheduleActions.None;
  }

  public static string FileName {
    get {
      return Helper.RootPath + Application.ProductName + "TimeSchedules.xml";
    }
  }


  public static DataTable LoadData()
  {
    // One load at a time, so two first lookups never write the new file together.
    lock (LoadLock) {
      LoadingData = true;
      Dictionary<string, TimeSchedule> NewSchedules = new Dictionary<string, TimeSchedule>();
      DataTable DT = new DataTable("Data");
      // A missing file gets a default table whose single row has action None; it is written out
      // and then parsed like a table that was read.
      if (!File.Exists(FileName)){

        DT.Columns.Add(new DataColumn("IP", typeof(string)));
        DT.Columns.Add(new DataColumn("MachineName", typeof(string)));
        DT.Columns.Add(new DataColumn("StartTime", typeof(decimal)));
        DT.Columns.Add(new DataColumn("EndTime", typeof(decimal)));
        DT.Columns.Add(new DataColumn("Action", typeof(string)));
        DT.Columns.Add(new DataColumn("Flags", typeof(string)));

        DT.Columns["IP"].DefaultValue="127.0.0.1";
        DT.Columns["MachineName"].DefaultValue=Environment.MachineName;
        DT.Columns["StartTime"].DefaultValue=6.45M;
        DT.Columns["EndTime"].DefaultValue=23.45M;
        DT.Columns["Action"].DefaultValue="None";
        DT.Columns["Flags"].DefaultValue="UA,IP,EXE,SSL";

        DataRow DR;

        DR = DT.NewRow();
        DR["IP"] ="127.0.0.1";
        DR["MachineName"] = Environment.MachineName;
        DR["StartTime"] = 6.45M;
        DR["EndTime"] = 23.45M;
        DR["Action"] = "None";
        DR["Flags"] = "UA";
        DT.Rows.Add(DR);

        DT.WriteXml(FileName, XmlWriteMode.WriteSchema);
        System.Threading.Thread.Sleep(500);
      } else DT.ReadXml(FileName);

      foreach (DataRow DR in DT.Rows) {
        ScheduleActions Action = ScheduleActions.None;
        try {
         Action = (ScheduleActions)Enum.Parse(typeof(ScheduleActions), DR["Action"].ToString());
        } catch {
        }

        // StartTime and EndTime must be decimal columns; the cast fails on other types. A row with
        // an empty time has no window and is left out.
        if (DR["StartTime"] == DBNull.Value || DR["EndTime"] == DBNull.Value) continue;
        TimeSchedule Schedule = new TimeSchedule(DR["IP"].ToString(), DR["MachineName"].ToString(), (decimal)DR["StartTime"], (decimal)DR["EndTime"], Action, DR["Flags"].ToString());
        // Keys are the running count, so each row gets a distinct key even when rows repeat.
        NewSchedules.Add(NewSchedules.Count.ToString(), Schedule);
      }
      // Replaced in one assignment, so lookups never see a half-built list.
      Schedules = NewSchedules;
      LoadingData = false;
      return DT;
    }
  }

  private class TimeSchedule {
    public int StartTime = 0;
    public int EndTime = 6;
    public string MachineName = "";
    public string Flags  = "";
    public string IP = "";
    public ScheduleActions Action = ScheduleActions.None;

    public override string ToString(){

      if (MachineName.Length > 0){
       return MachineName + "_" + Action.ToString() + "_" + StartTime + "_" + EndTime;
      } else return IP + "_" + Action.ToString() + "_" + StartTime + "_" + EndTime;
    }

    public TimeSchedule(string ip, string machinename, decimal starttime, decimal endtime, ScheduleActions action, string flags) {
      Flags = flags;
      Action = action;
      MachineName = machinename.ToLower().Trim();
      IP = ip.Trim();
      StartTime = TimeToNumber(starttime);
      EndTime = TimeToNumber(endtime);
    }
    private int TimeToNumber(DateTime TheTime) {
      // Midnight maps to 1439, the last minute of the day, matching how a 0.00 decimal time is
      // read.
      if (TheTime.Hour == 0 && TheTime.Minute == 0) return (24 * 60) - 1;

      return TheTime.Hour * 60 + TheTime.Minute;
    }
    private int TimeToNumber(decimal TheTime) {
      // Digits after the point are minutes, not a fraction: 6.45 gives 6*60+45 = 405, 6.5 pads to
      // 50 and gives 410, and 0 is read as 23.59, giving 1439.
      if (TheTime == 0.0M) TheTime = 23.59M;
      int m = 0;
      string SV = TheTime.ToString(CultureInfo.InvariantCulture);
      string[] S = SV.Split('.');
      int h = Int32.Parse(S[0]);
      if (S.Length > 1) {
       if (S[1].Length == 1) S[1] += "0";
       m = Int32.Parse(S[1]);
      }

      return h * 60 + m;
    }
    public ScheduleActions TimeAction(string ip, string machinename) {
      // A schedule applies when either the IP or the machine name matches.
      if (ip != IP && machinename != MachineName) return ScheduleActions.None;
      int CurrentTime = TimeToNumber(DateTime.Now);
      // Both bounds at 24.00 or later (1440 and up) make the action hold all day.
      if (StartTime >= 1440 && EndTime >= 1440) return Action;
      if (StartTime == EndTime) return ScheduleActions.None;

      if (StartTime < EndTime) {
        // Time Range 8am to 8pm
        if (CurrentTime >= StartTime && CurrentTime <= EndTime) return Action;
      } else {
        // Time Range Exclude 8am to 8pm
        if (CurrentTime >= StartTime && CurrentTime <= EndTime + 1440) return Action;
        if (CurrentTime <= StartTime && CurrentTime <= EndTime) return Action;
      }

      return ScheduleActions.None;
    }
  }

}
