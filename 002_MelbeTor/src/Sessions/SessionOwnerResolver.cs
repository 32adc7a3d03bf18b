/*
 * Finds which account owns a process in a given Windows session, or owns processes of a given
 * name, by reading each process's owner through WMI. The two session methods scan local processes
 * that have a looked-up name. Each takes the first process in the session whose owner
 * GetProcessOwner can resolve. One adds a separator and the process id to the result, and the
 * other waits and rescans. The retry count lives in _retriesLeft and is shared by every call on
 * one instance.
 */
using DorriLor.Core.Library.Classes;
using System;
using System.Diagnostics;
using System.Management;
using System.Threading;

namespace Sessions
{
  internal class SessionOwnerResolver
  {
    /// <summary>
    /// This counts down across calls and is never reset. One instance therefore allows at most 20
    /// waits in total. After that, each FindSessionOwnerWithRetry call that finds nothing waits
    /// once and returns null.
    /// </summary>
    private int _retriesLeft = 20;

    public string FindSessionProcessOwner(int nSessionId)
    {
      Process[] processesByName = Process.GetProcessesByName(StringLookup.GetString(1131));
      string owner = null;
      int processId = -1;
      for (int index = 0; index < processesByName.Length; ++index)
      {
        if (processesByName[index].SessionId == nSessionId)
        {
          owner = this.GetProcessOwner(processesByName[index].Id);
          if (owner != null)
          {
            processId = processesByName[index].Id;
            // The result is the owner, then the separator, then the process id. It is null when no
            // matching process in the session has an owner that resolves.
            owner = owner + StringLookup.GetString(1148) + processId.ToString();
            break;
          }
        }
      }
      return owner;
    }

    public string FindSessionOwnerWithRetry(int nSessionId)
    {
      Process[] processesByName = Process.GetProcessesByName(StringLookup.GetString(1131));
      string owner = null;
      int processId = -1;
      for (int index = 0; index < processesByName.Length; ++index)
      {
        if (processesByName[index].SessionId == nSessionId)
        {
          owner = this.GetProcessOwner(processesByName[index].Id);
          if (owner != null)
          {
            processId = processesByName[index].Id;
            break;
          }
        }
      }
      // processId stays -1 unless an owner was found. On a fresh instance, 20 failed scans cost 20
      // sleeps of 3 seconds each, about 60 seconds, before null comes back.
      if (processId == -1)
      {
        LogWriter.writeDebugMessageToLog(StringLookup.GetString(1151) + this._retriesLeft.ToString(), StringLookup.GetString(1281));
        Thread.Sleep(3000);
        --this._retriesLeft;
        if (this._retriesLeft > 0)
          owner = this.FindSessionOwnerWithRetry(nSessionId);
      }
      return owner;
    }

    private string GetProcessOwner(int nProcessId)
    {
      try
      {
        using (ManagementObject managementObject = new ManagementObject(StringLookup.GetString(1312) + nProcessId.ToString() + StringLookup.GetString(1357)))
        {
          managementObject.Get();
          string[] strArray = new string[2];
          // The method fills the array in place, and element 0 is read as the owner name.
          managementObject.InvokeMethod(StringLookup.GetString(1360), strArray);
          LogWriter.writeDebugMessageToLog(StringLookup.GetString(1377) + strArray[0].ToUpper(), StringLookup.GetString(1281));
          // An owner equal to the looked-up value, compared in upper case, counts as no owner, so
          // the caller moves on to the next process.
          return strArray[0].ToUpper() == StringLookup.GetString(1456) ? null : strArray[0];
        }
      }
      catch (Exception ex)
      {
        // Any failure is logged and treated as no owner.
        LogWriter.writemessageToLog(StringLookup.GetString(1469) + Environment.NewLine + ex.ToString(), StringLookup.GetString(1281));
        return null;
      }
    }

    public static string GetProcessOwnersByName(string strParentProcessName)
    {
      string owners = null;
      try
      {
        ManagementScope managementScope = new ManagementScope();
        managementScope.Path = new ManagementPath(StringLookup.GetString(1510) + Environment.MachineName + StringLookup.GetString(1515));
        SelectQuery query = new SelectQuery(StringLookup.GetString(1538) + EscapeWql(strParentProcessName) + StringLookup.GetString(1357));
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(managementScope, query))
        using (ManagementObjectCollection collection = searcher.Get())
        using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = collection.GetEnumerator())
        {
          while (enumerator.MoveNext())
          {
            ManagementObject current = (ManagementObject) enumerator.Current;
            string[] strArray = new string[2];
            current.InvokeMethod(StringLookup.GetString(1360), strArray);
            // Each owner is followed by the separator, so two processes give "a<sep>b<sep>". With
            // no matches, owners stays null.
            owners = owners + strArray[0] + StringLookup.GetString(1148);
          }
        }
      }
      catch (Exception ex)
      {
        // Owners gathered before a failure are still returned.
        new LogWriter().LogDebugCheckWrite(StringLookup.GetString(1623) + Environment.NewLine + ex.ToString());
      }
      return owners;
    }

    private static string EscapeWql(string value)
    {
      // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
      // not doubled again. For example, a'b becomes a\'b.
      return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
    }
  }
}
