/*
 * Shapes driver findings for the list view: which modes are shown, recommended versus optional,
 * tab and text filters, status labels and a summary. Installability defers to
 * DriverPermits713.ForComputer, and recommendation also rules out optional, beta, firmware and
 * BIOS wording.
 */
using System;
using System.Linq;
namespace GarsaTor {
 public static class DriverDisplay718 {
  public static bool DisplayFinding(Finding f){return f!=null&&new[]{"windows_update","verified_package","auto_resolve","oem_agent","winget_package","manual"}.Contains(f.AutomationMode);}
  public static bool CanInstallFinding(Finding f,ScanResult scan){return f!=null&&DriverPermits713.ForComputer(f,scan);}
  /// <summary>
  /// The word check spans title, severity and subtitle, so a title merely mentioning "BIOS" still
  /// makes a finding optional.
  /// </summary>
  public static bool Recommended(Finding f,ScanResult scan){string text=(f.Title+" "+f.Severity+" "+f.Subtitle).ToLowerInvariant();return CanInstallFinding(f,scan)&&!new[]{"optional","необязатель","beta","бета","firmware","bios"}.Any(text.Contains);}
  /// <summary>
  /// Choice 0 passes all; 1–4 compare DriverSources715.Category with graphics, network, audio or
  /// other; 6 keeps components, 7 OEM agent and companion items. Any other value, including 5,
  /// matches non-component findings by hardware keywords.
  /// </summary>
  public static bool InCategory(Finding f,int choice){if(choice==0)return true;if(choice<=4)return DriverSources715.Category(f)==new[]{"all","graphics","network","audio","other"}[choice];if(choice==6)return f.Kind=="Component";if(choice==7)return f.AutomationMode=="oem_agent"||f.Kind=="Companion";string text=(f.Title+" "+f.Subtitle).ToLowerInvariant();return f.Kind!="Component"&&new[]{"nvidia","radeon","arc","graphics","chipset","smbus","gpio","psp","i2c","wi-fi","bluetooth","audio","realtek","storage","nvme","usb","controller","serial io","smart sound","rst","vmd","dynamic tuning"}.Any(text.Contains);}
  /// <summary>
  /// Filter of the drivers list. category is the list's text: "All" (or none), "Recommended",
  /// "Optional", or a DriverCandidates719.Category name, which needs a device matched to the
  /// package. The query searches title, hardware ID and the matched device names, ignoring case;
  /// an empty query passes.
  /// </summary>
  public static bool Matches(Finding f,string category,string query,ScanResult scan){var c=DriverCandidates719.Match(f,scan);query=(query??"").Trim();if(query.Length>0&&(f.Title+" "+f.HardwareId+" "+string.Join(" ",c.Devices.Select(d=>d.DeviceName))).IndexOf(query,StringComparison.OrdinalIgnoreCase)<0)return false;if(string.IsNullOrEmpty(category)||category=="All")return true;if(category=="Recommended")return Recommended(f,scan);if(category=="Optional")return !Recommended(f,scan);return c.Devices.Count>0&&DriverCandidates719.Category(c)==category;}
  /// <summary>
  /// Windows Update items read optional from the Russian severity word, which DriverAutoResolve720
  /// writes for optional updates.
  /// </summary>
  public static string Label(Finding f){switch(f.AutomationMode){case "windows_update":return (f.Severity??"").ToLowerInvariant().Contains("необязатель")?"Optional · необязательное обновление":"Update available · доступно обновление";case "manual":return f.Kind=="Component"?"Essential Gaming Component · официальный источник":f.Kind=="Companion"?"Companion Software · по отдельному согласию":"Manual source · официальный источник";case "verified_package":return "Vendor update · проверенный пакет";case "oem_agent":return "OEM source · подбор производителя";case "winget_package":return "Essential Gaming Component · официальный компонент";case "auto_resolve":return "Unresolved · требуется поиск пакета";default:return "Manual source · официальный источник";}}
  /// <summary>
  /// Only the device's hardware IDs are compared, not its compatible IDs as in Match; the first
  /// installable finding sets the label.
  /// </summary>
  public static string DeviceStatus(DriverRecord d,ScanResult scan){var f=scan.Findings.FirstOrDefault(x=>d.HardwareIds.Any(id=>string.Equals(id,x.HardwareId,StringComparison.OrdinalIgnoreCase))&&CanInstallFinding(x,scan));if(f!=null)return Label(f);if(d.HardwareIds.Count<=0)return "Unresolved · нет идентификаторов для подбора";return "Manual source · подбор по Hardware ID";}
  /// <summary>
  /// Packages are deduplicated by identity before counting. The manual count takes statuses
  /// starting with Manual, and devices without hardware IDs count as not resolved.
  /// </summary>
  public static string Summary(ScanResult scan){var packages=scan.Findings.Where(f=>CanInstallFinding(f,scan)).GroupBy(DriverPermits713.Identity).Select(g=>g.First()).ToList();int optional=packages.Count(f=>!Recommended(f,scan));int missing=scan.DriverRecords.Count(d=>d.HardwareIds.Count==0);return "Готовых пакетов: "+packages.Count+" · необязательных/для отдельного выбора: "+optional+" · ручной подбор: "+scan.DriverRecords.Count(d=>DeviceStatus(d,scan).StartsWith("Manual"))+" · не разрешено: "+missing+". Отсутствие предложения Windows Update не доказывает актуальность всех OEM-драйверов.";}
 }
}
