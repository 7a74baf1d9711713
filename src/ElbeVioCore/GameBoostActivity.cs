/*
 * Signals through a per-session named manual-reset event whether game boost is active, so other
 * processes can query it. Set opens the event once for the current process's session, grants full
 * control to LocalSystem and the current user, and then sets or resets it. Any failure in Set is
 * silently ignored. AnyActive collects the session ids of running processes, opens each session's
 * event if it exists, and returns true on the first one it finds signaled.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace ElbeVioCore
{
 public static class GameBoostActivity
 {
  /// <summary>
  /// Created on the first Set call and kept for the rest of the process; later calls only change
  /// its state.
  /// </summary>
  static EventWaitHandle signal;

  static string Name(int session)
  {
   return @"Global\ElbeVio.GameBoost.Session."+session;
  }

  public static void Set(bool active)
  {
   try
   {
    if(signal==null)
    {
     var security=new EventWaitHandleSecurity();
     security.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),EventWaitHandleRights.FullControl,AccessControlType.Allow));
     security.AddAccessRule(new EventWaitHandleAccessRule(WindowsIdentity.GetCurrent().User,EventWaitHandleRights.FullControl,AccessControlType.Allow));
     bool created;
     signal=new EventWaitHandle(false,EventResetMode.ManualReset,Name(System.Diagnostics.Process.GetCurrentProcess().SessionId),out created,security);
    }
    if(active)signal.Set();
    else signal.Reset();
   }
   catch{}
  }

  public static bool AnyActive()
  {
   int[] sessions;
   var processes=System.Diagnostics.Process.GetProcesses();
   try
   {
    // A process whose session id cannot be read maps to -1, so it is dropped along with session 0.
    sessions=processes.Select(p=>{try{return p.SessionId;}catch{return -1;}}).Where(id=>id>0).Distinct().ToArray();
   }
   finally
   {
    foreach(var process in processes)process.Dispose();
   }
   foreach(int session in sessions)
   {
    try
    {
     using(var existing=EventWaitHandle.OpenExisting(Name(session),EventWaitHandleRights.Synchronize))
      if(existing.WaitOne(0))return true;
    }
    catch{}
   }
   return false;
  }
 }
}
