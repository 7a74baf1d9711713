/*
 * Builds a health report from four Windows checks worth 25 points each: free space on the system
 * drive, devices reporting errors, pending software updates and pending-reboot markers.
 * CollectFresh runs the four checks in turn and lets HealthReport.Calculate derive the total and
 * status texts. It then adds hardware names and WMI status for the processor, memory, disks and
 * graphics. Collect serializes callers and reuses the last report for two minutes unless a fresh
 * one is asked for. Each check catches its own errors and leaves points null, which keeps the
 * total unknown instead of counting it as zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ElbeVioCore
{
 /// <summary>
 /// One scored check. Points stays null when the check failed, and maximum is the full score that
 /// separates a clean result from one needing attention.
 /// </summary>
 public sealed class HealthFactor
 {
  public string key="", name="", state="unknown", detail="", source="";
  public int? points; public int maximum=25;
  public Dictionary<string,object> measurements = new Dictionary<string,object>();
  // Readers of the health indexes name the points score and the detail reason.
  [System.Web.Script.Serialization.ScriptIgnore] public int? score{get{return points;}}
  [System.Web.Script.Serialization.ScriptIgnore] public string reason{get{return detail;}}
  /// <summary>
  /// Three outcomes: no data when points is null, normal only at exactly maximum, otherwise
  /// attention.
  /// </summary>
  public string status{get{return points==null?"Нет данных":points==maximum?"Норма":"Требует внимания";}}
 }

 public sealed class HealthReport
 {
  public string schema = "pulse-health-1";
  public string checked_at = DateTime.UtcNow.ToString("o");
  public int? score; public int known_count;
  public string formula = "Четыре показателя по 25 баллов. Общий балл доступен, только когда известны все четыре.";
  public List<HealthFactor> factors = new List<HealthFactor>();
  [System.Web.Script.Serialization.ScriptIgnore] public List<HealthFactor> health_indexes{get{return factors;}}
  public string overall="Недостаточно данных", status="unknown", summary="", evidence_state="missing";
  /// <summary>Name and Windows status of the processor, memory, storage and graphics.</summary>
  public Dictionary<string,object> cpu, ram, storage, gpu;
  public void Calculate()
  {
   known_count=factors.Count(x=>x.points.HasValue);
   // The total exists only when exactly four factors have points; with three known factors at 25,
   // 18 and 25, the score stays null rather than 68.
   score=known_count==4?factors.Sum(x=>x.points.Value):(int?)null;
   // Complete needs every factor known and at least one factor, so an empty list reports missing.
   evidence_state=known_count==factors.Count&&known_count>0?"complete":known_count==0?"missing":"partial";
   // Names of known factors below their maximum, such as a disk at 18/25, drive both the status
   // and the summary text.
   var attention=factors.Where(x=>x.points.HasValue&&x.points<x.maximum).Select(x=>x.name).ToList();
   status=score==null?"unknown":attention.Count==0?"ok":"attention";
   overall=score==null?"Недостаточно данных":attention.Count==0?"Хорошо":"Требует внимания";
   summary=score==null?"Известно показателей: "+known_count+" из 4. Общий балл не выводится, пока неизвестен хотя бы один.":"Балл "+score+" из 100."+(attention.Count==0?" Замечаний нет.":" Внимание: "+string.Join(", ",attention)+".");
  }
 }

 public static class HealthAssessment
 {
  static readonly object Gate = new object();
  static Task<HealthFactor> updateTask;
  public static HealthReport Last;
  readonly static object ReportGate = new object();

  public static HealthReport Collect(bool fresh=false)
  {
   lock(ReportGate)
   {
    // The cached report's age comes from its round-trip timestamp: a report from 90 seconds ago is
    // returned as is, while one from 3 minutes ago is rebuilt. Holding the lock stops concurrent
    // callers from running the slow checks twice.
    if(!fresh && Last!=null && DateTime.UtcNow - DateTime.Parse(Last.checked_at).ToUniversalTime()<TimeSpan.FromMinutes(2))return Last;
    return Last=CollectFresh();
   }
  }

  static HealthReport CollectFresh()
  {
   var report=new HealthReport();
   report.factors.Add(Disk());
   report.factors.Add(Devices());
   report.factors.Add(Updates());
   report.factors.Add(Reboot());
   // Calculate only reads factors, so the hardware parts added after it do not affect the score.
   report.Calculate();
   report.cpu=Part("SELECT Name,Status FROM Win32_Processor","Name");
   report.ram=Part("SELECT Capacity,Status FROM Win32_PhysicalMemory","Capacity");
   report.storage=Part("SELECT Model,Status FROM Win32_DiskDrive","Model");
   report.gpu=Part("SELECT Name,Status FROM Win32_VideoController","Name");
   return report;
  }

  /// <summary>
  /// Joins the named field and the Windows status of every instance; memory capacities are summed
  /// into gigabytes. A failed query gives state "unknown" with the reason.
  /// </summary>
  static Dictionary<string,object> Part(string query,string field)
  {
   var part=new Dictionary<string,object>{{"name",""},{"state","unknown"}};
   try
   {
    var names=new List<string>(); var states=new List<string>(); double bytes=0;
    using(var s=new ManagementObjectSearcher(query)) foreach(ManagementObject o in s.Get()) using(o)
    {
     // Memory is the only query whose field is summed; every other field adds a trimmed name per
     // instance.
     if(field=="Capacity") bytes+=Convert.ToDouble(o[field]); else names.Add(Convert.ToString(o[field]).Trim());
     states.Add(Convert.ToString(o["Status"]));
    }
    // Divides by 1024^3, so two 8589934592-byte modules give 16 ГБ.
    part["name"]=field=="Capacity"?Math.Round(bytes/1073741824.0,1)+" ГБ":string.Join("; ",names);
    // An empty status counts as OK, and any other value on any instance turns the part to
    // attention. No instances at all leave it unknown.
    part["state"]=states.Count==0?"unknown":states.All(x=>x==""||string.Equals(x,"OK",StringComparison.OrdinalIgnoreCase))?"ok":"attention";
   }
   catch(Exception e){part["reason"]=e.Message;}
   return part;
  }

  public static HealthFactor Disk()
  {
   var factor=new HealthFactor{key="disk",name="Свободное место",source="Windows: системный диск"};
   try
   {
    var root=System.IO.Path.GetPathRoot(Environment.SystemDirectory); var drive=new System.IO.DriveInfo(root);
    // AvailableFreeSpace is the space usable by the current user, which can be less than the
    // drive's total free bytes.
    double percent=drive.AvailableFreeSpace*100.0/drive.TotalSize; double gb=drive.AvailableFreeSpace/(1024.0*1024*1024);
    factor.measurements["free_gb"]=Math.Round(gb,1); factor.measurements["free_percent"]=Math.Round(percent,1);
    factor.points=DiskPoints(percent,gb); factor.state=factor.points==25?"ok":"attention";
    factor.detail=drive.Name+": свободно "+gb.ToString("0.0")+" ГБ ("+percent.ToString("0.0")+"%). 25 баллов при ≥15% и ≥20 ГБ; 18 при ≥10% и ≥10 ГБ; 10 при ≥5% и ≥5 ГБ; иначе 0.";
   }
   catch(Exception e){factor.detail="Не удалось прочитать диск: "+e.Message;}
   return factor;
  }
  /// <summary>
  /// Both thresholds of a tier must hold: 12% free with 30 GB falls to 18, and 40% free with 8 GB
  /// falls to 10.
  /// </summary>
  public static int DiskPoints(double percent,double gb){return percent>=15&&gb>=20?25:percent>=10&&gb>=10?18:percent>=5&&gb>=5?10:0;}

  /// <summary>
  /// Each erroring device costs 10 points: 1 error gives 15, 2 give 5, and 3 or more give 0.
  /// </summary>
  public static int DevicePoints(int errors){return Math.Max(0,25-errors*10);}
  /// <summary>
  /// 0 pending gives 25, 1 to 5 give 20, and anything more gives 15, never lower.
  /// </summary>
  public static int UpdatePoints(int pending){return pending==0?25:pending<=5?20:15;}

  public static HealthFactor Devices()
  {
   var factor=new HealthFactor{key="devices",name="Ошибки устройств",source="Windows Device Manager / WMI"};
   try
   {
    using(var query=new ManagementObjectSearcher("SELECT Name,ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"))
    {
     // Bounds the WMI query at 15 seconds; a timeout ends in the catch and leaves points null.
     query.Options.Timeout=TimeSpan.FromSeconds(15);
     int count=0; var examples=new List<string>();
     // Every erroring device is counted, but only the first three are named in the detail.
     foreach(ManagementObject entry in query.Get()){using(entry){count++; if(examples.Count<3)examples.Add(Convert.ToString(entry["Name"])+" (код "+entry["ConfigManagerErrorCode"]+")");}}
     factor.measurements["device_errors"]=count; factor.points=DevicePoints(count); factor.state=count==0?"ok":"attention";
     factor.detail=count==0?"Windows не сообщает об ошибках устройств. 25/25.":"Ошибок: "+count+". −10 баллов за устройство, минимум 0. "+String.Join("; ",examples);
    }
   }
   catch(Exception e){factor.detail="Проверка устройств недоступна: "+e.Message;}
   return factor;
  }

  public static HealthFactor Updates()
  {
   Task<HealthFactor> task;
   lock(Gate)
   {
    // Concurrent callers share one running search. A new search starts only when none exists or
    // the previous one has finished, including one that outlived an earlier 45-second wait.
    if(updateTask==null || updateTask.IsCompleted)updateTask=Task.Run(()=>ReadUpdates());
    task=updateTask;
   }
   // On timeout or a faulted task, the caller gets an unscored factor while the search keeps
   // running in the background.
   try{if(task.Wait(TimeSpan.FromSeconds(45)))return task.Result;}catch{}
   return new HealthFactor{key="updates",name="Обновления Windows",source="Windows Update Agent",detail="Windows Update не ответил за 45 секунд. Баллы не начислены; повторите проверку позже."};
  }

  static HealthFactor ReadUpdates()
  {
   var factor=new HealthFactor{key="updates",name="Обновления Windows",source="Windows Update Agent"};
   // Kept as plain objects so the finally block can release every COM object already created, in
   // reverse order, even when a later step throws.
   object session=null, searcher=null, result=null, updates=null;
   try
   {
    dynamic s=Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session",true)); session=s;
    // Online=false searches the locally cached catalog, which is why the detail text points to a
    // manual update check for fresh data.
    dynamic searcherValue=s.CreateUpdateSearcher(); searcher=searcherValue; searcherValue.Online=false;
    dynamic searchResult=searcherValue.Search("IsInstalled=0 and IsHidden=0 and Type='Software'"); result=searchResult;
    // Any result code other than 2 is raised as an error, so the factor stays unscored.
    if((int)searchResult.ResultCode!=2) throw new InvalidOperationException("Проверка Windows Update не завершилась успешно.");
    dynamic list=searchResult.Updates; updates=list;
    int count=0;
    // BrowseOnly updates are not counted. Each item's COM object is released right after it is
    // read.
    for(int i=0;i<(int)list.Count;i++){dynamic item=list.Item(i);try{if(!(bool)item.BrowseOnly)count++;}finally{Release(item);}}
    factor.measurements["pending_updates"]=count; factor.points=UpdatePoints(count); factor.state=count==0?"ok":"attention";
    factor.detail="По локальному каталогу Windows Update: "+count+" ожидающих системных обновлений. 0 → 25 баллов; 1–5 → 20; больше 5 → 15. Для свежего каталога откройте проверку обновлений Windows.";
   }
   catch(Exception e){factor.detail="Нет достоверного результата Windows Update: "+e.Message;}
   finally{Release(updates);Release(result);Release(searcher);Release(session);}
   return factor;
  }

  /// <summary>
  /// FinalReleaseComObject drops all of the runtime wrapper's references at once; null and non-COM
  /// values are skipped.
  /// </summary>
  static void Release(object value){if(value!=null && Marshal.IsComObject(value))Marshal.FinalReleaseComObject(value);}

  public static HealthFactor Reboot()
  {
   var factor=new HealthFactor{key="reboot",name="Перезагрузка",source="Windows Update / CBS / Session Manager"};
   try
   {
    bool required=false;
    // A reboot counts as required if either key merely exists; the values inside the keys are not
    // read.
    foreach(string path in new[]{@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"})
     using(var key=Registry.LocalMachine.OpenSubKey(path))required|=key!=null;
    // Pending file renames count only when the value is a non-empty string array.
    using(var key=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager")) { if(key!=null && key.GetValue("PendingFileRenameOperations") is string[] pending && pending.Length>0) required=true; }
    factor.measurements["reboot_required"]=required; factor.points=required?0:25; factor.state=required?"attention":"ok";
    factor.detail=required?"Windows отмечает незавершённые изменения. Сохраните документы и перезагрузите ПК. 0/25 до завершения.":"В проверенных системных признаках перезагрузка не запрошена. 25/25.";
   }
   catch(Exception e){factor.detail="Состояние перезагрузки недоступно: "+e.Message;}
   return factor;
  }
 }
}
