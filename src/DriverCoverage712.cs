/*
 * Helpers around vendor update tools: matching manufacturer to vendor, normalising tool exit
 * codes, snapshotting driver versions from WMI to count changes after a run, and temporarily
 * setting a System Update policy command line. CatalogDevice717 wraps a record for list display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.Win32;
namespace GarsaTor {
 public sealed class CatalogDevice717{public DriverRecord Device; public override string ToString(){return DriverInventory716.Description(Device);}}
 public static class DriverCoverage712 {
  /// <summary>
  /// Non-hp vendors need two or more characters and match as a substring, e.g. "asus" matches
  /// "ASUSTeK Computer Inc.".
  /// </summary>
  public static bool ManufacturerMatches(string manufacturer,string vendor){string m=(manufacturer??"").ToLowerInvariant(),v=(vendor??"").ToLowerInvariant();if(v=="hp"||v.Contains("hewlett"))return m=="hp"||m.Contains("hewlett")||m.StartsWith("hp ");return v.Length>1&&m.Contains(v);}
  /// <summary>
  /// Tool-specific codes are remapped first; after that only 0 and 3010 return, and any other code
  /// throws.
  /// </summary>
  public static int NormalizeOemExit(string key,int code){if(key=="dell_dcu"){if(code==1)return 3010;if(code==500)return 259;}if(key=="hp_hpia"&&code==256)return 259;if(code==0||code==3010)return code;throw new InvalidOperationException("OEM-утилита не подтвердила завершение. Канал: "+key+", код: "+code+". Проверьте журнал производителя.");}
  /// <summary>
  /// Keys are device IDs, case-insensitive; the value joins version and INF name so a change to
  /// either counts. Any WMI failure returns null.
  /// </summary>
  public static Dictionary<string,string> DriverVersions(){var r=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);try{using(var s=new ManagementObjectSearcher("SELECT DeviceID,DriverVersion,InfName FROM Win32_PnPSignedDriver"))foreach(ManagementObject o in s.Get()){string id=Convert.ToString(o["DeviceID"]);if(string.IsNullOrWhiteSpace(id))continue;r[id]=Convert.ToString(o["DriverVersion"])+"|"+Convert.ToString(o["InfName"]);}return r;}catch{return null;}}
  /// <summary>
  /// Returns -1 if either snapshot is null; otherwise one new device plus one upgraded gives 2, and
  /// removed devices are not counted.
  /// </summary>
  public static int ChangedDrivers(Dictionary<string,string> before,Dictionary<string,string> after){return before==null||after==null?-1:after.Count(x=>!before.ContainsKey(x.Key)||!string.Equals(before[x.Key],x.Value,StringComparison.OrdinalIgnoreCase));}
  sealed class TemporaryLenovoPolicy:IDisposable{
   readonly RegistryKey key;readonly object previous;readonly bool existed;readonly RegistryValueKind kind;
   /// <summary>
   /// A different existing value closes the key and throws; an identical one is rewritten and later
   /// restored with its original kind.
   /// </summary>
   public TemporaryLenovoPolicy(string command){key=Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Lenovo\System Update\UserSettings\General");existed=key.GetValueNames().Contains("AdminCommandLine",StringComparer.OrdinalIgnoreCase);previous=key.GetValue("AdminCommandLine");kind=existed?key.GetValueKind("AdminCommandLine"):RegistryValueKind.String;if(existed&&!string.Equals(Convert.ToString(previous),command,StringComparison.Ordinal)){key.Dispose();throw new InvalidOperationException("Lenovo System Update управляется существующей политикой. Измените её у администратора компьютера или используйте Windows Update.");}key.SetValue("AdminCommandLine",command,RegistryValueKind.String);}
   /// <summary>
   /// Restores the prior value or deletes the created one, disposing the key even if that fails.
   /// </summary>
   public void Dispose(){try{if(existed)key.SetValue("AdminCommandLine",previous,kind);else key.DeleteValue("AdminCommandLine",false);}finally{key.Dispose();}}
  }
  public static IDisposable LenovoPolicy(string arguments){return new TemporaryLenovoPolicy(arguments);}
 }
}
