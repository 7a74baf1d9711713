/*
 * Turns auto_resolve findings into Windows Update findings. It searches the update agent once,
 * then pairs each reference with a scanned device and an update item by hardware ID. It adds a
 * windows_update finding when that device needs the offered version. Matched references become
 * resolved_reference and are deselected. A search failure is stored in SourceErrors and changes no
 * finding.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarsaTor {
 public static class DriverAutoResolve720 {
  public static void Resolve(ScanResult scan){
   if(scan==null)return;
   // ToList takes a snapshot, so the loop can add to scan.Findings without enumerating it at the
   // same time.
   var unresolved=scan.Findings.Where(f=>f.AutomationMode=="auto_resolve" && !string.IsNullOrWhiteSpace(f.HardwareId)).ToList();
   if(unresolved.Count==0)return;
   List<WindowsUpdateItem> items;
   try{items=WindowsUpdateAgent.Search();}catch(Exception e){scan.SourceErrors["auto_resolve"]=e.Message;return;}
   foreach(var reference in unresolved){
    var device=scan.DriverRecords.FirstOrDefault(d=>d.HardwareIds.Concat(d.CompatibleIds).Any(id=>string.Equals(id,reference.HardwareId,StringComparison.OrdinalIgnoreCase)));
    var item=items.FirstOrDefault(x=>string.Equals(x.HardwareId,reference.HardwareId,StringComparison.OrdinalIgnoreCase));
    if(device==null||item==null||!DriverCandidates719.Needed(device,item.Version))continue;
    var finding=new Finding{Title=item.Title,Subtitle=(item.IsOptional?"Необязательный":"Рекомендуемый")+" официальный драйвер Microsoft · автоматический подбор по Hardware ID",Version=item.Version,AvailableDate=item.Date,DriverProvider=item.Manufacturer,DriverClass=item.DriverClass,Source="Windows Update",Severity=item.IsOptional?"Необязательно":"Рекомендуется",Kind="Driver",HardwareId=item.HardwareId,UpdateIdentity=item.UpdateId,InstallType="windows_update",AutomationMode="windows_update",Selected=!item.IsOptional};
    // A matching windows_update finding with the same update ID suppresses the add, so two
    // references resolving to one update yield one finding; both references are still marked
    // resolved.
    if(!scan.Findings.Any(f=>f.AutomationMode=="windows_update"&&string.Equals(f.UpdateIdentity,item.UpdateId,StringComparison.OrdinalIgnoreCase)))scan.Findings.Add(finding);
    reference.Subtitle="Автоматически сопоставлено через Windows Update по Hardware ID";
    reference.AutomationMode="resolved_reference";
    reference.Selected=false;
   }
  }
 }
}
