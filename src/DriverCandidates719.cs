/*
 * Decides whether a driver finding can be installed on this computer. Match pairs a finding with
 * scanned devices by hardware or compatible ID, then runs ordered checks and keeps the first
 * failure as a reason text. The checks cover a confirmed package and a newer version, and for
 * verified packages also OS target, HTTPS host allowlist, pinned signer and EXE arguments. Updates
 * keeps the installable candidates, one per package identity. Helpers read native architecture and
 * Windows build from the OS, compare versions through System.Version, and map a candidate to a
 * display category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
namespace GarsaTor {
 /// <summary>
 /// Installable needs at least one device and no reason; after all checks pass, Match narrows
 /// Devices to those needing the package version.
 /// </summary>
 public sealed class DriverCandidate719{public Finding Package; public List<DriverRecord> Devices=new List<DriverRecord>(); public string Reason=""; public bool Installable{get{return Devices.Count>0&&Reason.Length==0;}}}
 public static class DriverCandidates719 {
  [StructLayout(LayoutKind.Sequential)]struct SysInfo{public ushort Architecture;public ushort Reserved;public uint PageSize;public IntPtr Min,Max,Mask;public uint Processors,Type,Granularity;public ushort Level,Revision;}
  [DllImport("kernel32.dll")]static extern void GetNativeSystemInfo(out SysInfo info);
  /// <summary>
  /// GetNativeSystemInfo reports the machine's architecture even to a 32-bit process; codes 9, 12
  /// and 0 map to x64, arm64 and x86, anything else to unknown, which TargetMatches rejects.
  /// </summary>
  public static string Architecture(){SysInfo i;GetNativeSystemInfo(out i);return i.Architecture==9?"x64":i.Architecture==12?"arm64":i.Architecture==0?"x86":"unknown";}
  /// <summary>
  /// A missing key makes k null, and the resulting exception is caught; any missing or unparsable
  /// value yields 0, which TargetMatches treats as no match.
  /// </summary>
  public static int WindowsBuild(){try{using(var k=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")){int b;return int.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber")),out b)?b:0;}}catch{return 0;}}
  /// <summary>
  /// Takes the last number of two to four dotted parts not touching another digit or dot, e.g.
  /// "Driver 2.1 build 31.0.101.4502" gives "31.0.101.4502"; no match gives "".
  /// </summary>
  public static string VersionFromTitle(string title){var m=Regex.Matches(title??"",@"(?<![\d.])\d+(?:\.\d+){1,3}(?![\d.])");return m.Count>0?m[m.Count-1].Value:"";}
  /// <summary>
  /// Builds of 22000 and above need a standalone "11" in the target (not the end of "1511"); builds 10240–21999 need "windows 10". An
  /// x86 target must not mention x64.
  /// </summary>
  public static bool TargetMatches(string target,string arch,int build){var t=(target??"").ToLowerInvariant();if(build<=0||arch=="unknown")return false;bool a=arch=="x64"?(t.Contains("x64")||t.Contains("amd64")):arch=="arm64"?t.Contains("arm64"):(t.Contains("x86")&&!t.Contains("x64"));bool w=build>=22000?Regex.IsMatch(t,@"(?:windows\s*)?(?<!\d)11\b"):(build>=10240&&Regex.IsMatch(t,@"windows\s*10\b"));return a&&w;}
  /// <summary>
  /// Both strings must parse, otherwise false; an unset part compares lower than zero, so
  /// Newer("1.2","1.2.0") is true.
  /// </summary>
  public static bool Newer(string current,string available){Version c,a;return Version.TryParse(current,out c)&&Version.TryParse(available,out a)&&a.CompareTo(c)>0;}
  /// <summary>
  /// A device with problem code 28 and no installed version needs any parsable available version,
  /// since Newer fails on the empty current version.
  /// </summary>
  public static bool Needed(DriverRecord d,string available){return Newer(d.Version,available)||(d.ProblemCode==28&&string.IsNullOrWhiteSpace(d.Version)&&Version.TryParse(available,out Version ignored));}
  /// <summary>
  /// Needs an absolute https URI whose host equals a listed domain or ends with a dot plus one, so
  /// download.microsoft.com passes and xmicrosoft.com fails.
  /// </summary>
  public static bool Official(string source){Uri u;if(!Uri.TryCreate(source,UriKind.Absolute,out u)||u.Scheme!="https")return false;string h=u.DnsSafeHost;string[] allow={"driver-catalog.example","microsoft.com","windowsupdate.com","intel.com","nvidia.com","amd.com","dell.com","hp.com","lenovo.com","asus.com","acer.com","msi.com","gigabyte.com","asrock.com","realtek.com","realtek.com.tw","samsung.com","synaptics.com","logitech.com","logi.com","wacom.com","creative.com","corsair.com","razer.com","steelseries.com"};return allow.Any(d=>h.Equals(d,StringComparison.OrdinalIgnoreCase)||h.EndsWith("."+d,StringComparison.OrdinalIgnoreCase));}
  /// <summary>
  /// Checks run in order and only the first failure is recorded. verified_package also needs a
  /// target matching arch and build (read from the OS unless passed), a listed source, a signer
  /// subject with a 40–128 hex-digit thumbprint, and arguments when the path before any query ends
  /// in .exe. Other modes get no version check here, yet the final Needed filter can still empty
  /// Devices and leave them not installable with an empty reason.
  /// </summary>
  public static DriverCandidate719 Match(Finding f,ScanResult scan,string arch=null,int build=0){var candidate=new DriverCandidate719{Package=f};if(scan==null||f==null){candidate.Reason="Нет данных проверки";return candidate;}candidate.Devices=scan.DriverRecords.Where(d=>d.HardwareIds.Concat(d.CompatibleIds).Any(id=>string.Equals(id,f.HardwareId,StringComparison.OrdinalIgnoreCase))).ToList();if(candidate.Devices.Count==0)candidate.Reason="Пакет не сопоставлен с устройством этого ПК";else if(!DriverPermits713.Confirmed(f))candidate.Reason="Нет подтверждённого установочного пакета";else if(f.AutomationMode=="windows_update"&&!candidate.Devices.Any(d=>Needed(d,f.Version)))candidate.Reason="Более новая версия не подтверждена метаданными Windows Update";else if(f.AutomationMode=="verified_package"){if(!TargetMatches(f.TargetOs,arch??Architecture(),build==0?WindowsBuild():build))candidate.Reason="Windows или архитектура пакета не совпадает / не указана";else if(!Official(f.SourceUrl))candidate.Reason="Источник не входит в список официальных каналов";else if(string.IsNullOrWhiteSpace(f.SignerSubject)||!Regex.IsMatch(f.SignerThumbprint??"","^[a-fA-F0-9]{40,128}$"))candidate.Reason="Не закреплён издатель пакета";else if(!candidate.Devices.Any(d=>Needed(d,f.Version)))candidate.Reason="Новая версия драйвера не подтверждена";else if(f.SourceUrl.ToLowerInvariant().Split('?')[0].EndsWith(".exe")&&string.IsNullOrWhiteSpace(f.InstallArguments))candidate.Reason="Нет проверенных аргументов EXE";}if(candidate.Reason.Length==0)candidate.Devices=candidate.Devices.Where(d=>Needed(d,f.Version)).ToList();return candidate;}
  /// <summary>
  /// Duplicates by DriverPermits713.Identity keep the first candidate in Findings order.
  /// </summary>
  public static List<DriverCandidate719> Updates(ScanResult scan){if(scan==null)return new List<DriverCandidate719>();return scan.Findings.Where(f=>f.AutomationMode=="windows_update"||f.AutomationMode=="verified_package").Select(f=>Match(f,scan)).Where(c=>c.Installable).GroupBy(c=>DriverPermits713.Identity(c.Package)).Select(g=>g.First()).ToList();}
  /// <summary>
  /// True only when no catalog finding offers the device a newer version and some verified package
  /// for this OS offers the installed version or an older one.
  /// </summary>
  public static bool CurrentInCatalog(DriverRecord d,ScanResult scan){return !scan.Findings.Any(f=>(f.AutomationMode=="windows_update"||f.AutomationMode=="verified_package")&&d.HardwareIds.Concat(d.CompatibleIds).Contains(f.HardwareId,StringComparer.OrdinalIgnoreCase)&&Newer(d.Version,f.Version))&&scan.Findings.Any(f=>f.AutomationMode=="verified_package"&&TargetMatches(f.TargetOs,Architecture(),WindowsBuild())&&d.HardwareIds.Concat(d.CompatibleIds).Contains(f.HardwareId,StringComparer.OrdinalIgnoreCase)&&!string.IsNullOrWhiteSpace(d.Version)&&(d.Version==f.Version||Newer(f.Version,d.Version)));}
  /// <summary>
  /// First matching rule wins, so Bluetooth text beats class net and leftover "controller" text
  /// falls to Input; First throws when Devices is empty.
  /// </summary>
  public static string Category(DriverCandidate719 c){var d=c.Devices.First().DeviceClass.ToLowerInvariant();var text=(c.Package.Title+" "+c.Package.DriverClass+" "+string.Join(" ",c.Devices.Select(x=>x.DeviceName))).ToLowerInvariant();if(d=="display"||new[]{"nvidia","radeon","graphics","iris","intel arc"}.Any(text.Contains))return "Graphics / Gaming";if(text.Contains("bluetooth"))return "Bluetooth";if(d=="net"||new[]{"ethernet","wireless","wi-fi","network"}.Any(text.Contains))return "Network";if(d=="media"||new[]{"audio","sound"}.Any(text.Contains))return "Audio";if(new[]{"nvme","sata","ahci","raid","storage","rst","vmd"}.Any(text.Contains)||d=="scsiadapter"||d=="hdc")return "Storage";if(new[]{"chipset","smbus","psp","gpio","management engine","serial io","dynamic tuning","i2c"}.Any(text.Contains))return "Chipset";if(d=="usb"||text.Contains("usb")||text.Contains("thunderbolt"))return "USB";if(new[]{"keyboard","mouse","hidclass"}.Contains(d)||text.Contains("touchpad")||text.Contains("controller"))return "Input";if(new[]{"hotkey","sensor","camera","fingerprint","acpi"}.Any(text.Contains))return "Laptop / OEM";return "System";}
 }
}
