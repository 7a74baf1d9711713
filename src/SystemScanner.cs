/*
 * Builds one ScanResult describing the machine: registry and WMI facts, installed driver records,
 * hardware IDs, faulting devices, and updates offered by Windows Update and a vendor update file.
 * Scan runs the readers in a fixed order because ReadHardwareIds matches Plug and Play entities
 * against the DriverRecords that ReadMachine has already filled. Every reader writes straight into
 * the shared ScanResult. Apart from the serial-number lookup, the queries sit in try/catch blocks
 * that swallow or log errors, so a failed source leaves its fields unchanged and later sources
 * still run. Findings are deduplicated once all sources have been read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GarsaTor
{
    public static class SystemScanner
    {
        public static ScanResult Scan()
        {
            var scan = new ScanResult();
            // ReadMachine must come before ReadHardwareIds, because the second matches devices to
            // the DriverRecords created here by DeviceId.
            ReadMachine(scan);
            ReadHardwareIds(scan);
            // Enrich receives the scan after both driver records and hardware IDs have been
            // collected.
            DriverInventoryNative719.Enrich(scan);
            ReadProblemDevices(scan);
            ReadWindowsUpdates(scan);
            ReadLenovoUpdates(scan);
            // Deduplicates case-insensitively and keeps the first entry of each group, in
            // insertion order. The key is UpdateIdentity when present, otherwise Title|Source. For
            // example, two vendor entries titled "Audio Driver" with no identity collapse to one.
            // Identical titles from different sources stay separate.
            scan.Findings = scan.Findings.GroupBy(x=>string.IsNullOrWhiteSpace(x.UpdateIdentity)?x.Title+"|"+x.Source:x.UpdateIdentity, StringComparer.OrdinalIgnoreCase).Select(x=>x.First()).ToList();
            scan.Completed = DateTime.Now;
            return scan;
        }

        static void ReadMachine(ScanResult scan)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                if (k != null)
                {
                    scan.Manufacturer = ReadValue(k,"SystemManufacturer",scan.Manufacturer);
                    // Prefers SystemFamily, then SystemProductName, then the Model value already
                    // on the scan.
                    scan.Model = ReadValue(k,"SystemFamily",ReadValue(k,"SystemProductName",scan.Model));
                    scan.Bios = ReadValue(k,"BIOSVersion","—");
                }
                using (var w = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                if (w != null) { string display=ReadValue(w,"DisplayVersion",""),build=ReadValue(w,"CurrentBuild",""); int number; scan.Windows=(int.TryParse(build,out number)&&number<22000?"Windows 10 ":"Windows 11 ")+display+(build.Length>0?" ("+build+")":""); }
            }
            catch {}
            scan.SerialNumber = LicenseClient.HardwareSerial();
            // Each WMI query has its own try block, so one failing class does not skip the rest.
            // Failures are logged under "hardware.query".
            try { using(var s=new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_Processor")) foreach(System.Management.ManagementObject o in s.Get()) { scan.Processor=Convert.ToString(o["Name"]); break; } }
            catch(Exception ex){UpdateLog.Write("hardware.query",ex.Message);}
            try
            {
                using (var s=new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                {
                    var gpu = new System.Collections.Generic.List<string>();
                    foreach(System.Management.ManagementObject o in s.Get()) gpu.Add(Convert.ToString(o["Name"]));
                    if(gpu.Count>0) scan.Graphics=string.Join(", ",gpu);
                }
            }
            catch(Exception ex){UpdateLog.Write("hardware.query",ex.Message);}
            // Divides bytes by 2^30 and rounds. For example, 17045651456 bytes is 15.875, which is
            // shown as "16 ГБ ОЗУ".
            try { using(var s=new System.Management.ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem")) foreach(System.Management.ManagementObject o in s.Get()) { double gb=Convert.ToDouble(o["TotalPhysicalMemory"])/1073741824.0; scan.Memory=Math.Round(gb)+" ГБ ОЗУ"; break; } }
            catch(Exception ex){UpdateLog.Write("hardware.query",ex.Message);}
            try
            {
                // DriveType=3 limits the query to local fixed disks. Each disk adds a "free of
                // total" entry, and the entries are joined with "; ".
                using (var s=new System.Management.ManagementObjectSearcher("SELECT Size,FreeSpace FROM Win32_LogicalDisk WHERE DriveType=3"))
                {
                    var disks = new System.Collections.Generic.List<string>();
                    foreach(System.Management.ManagementObject o in s.Get())
                    {
                        double total=Convert.ToDouble(o["Size"])/1073741824.0, free=Convert.ToDouble(o["FreeSpace"])/1073741824.0;
                        disks.Add(Math.Round(free)+" ГБ свободно из "+Math.Round(total)+" ГБ");
                    }
                    if(disks.Count>0) scan.Storage=string.Join("; ",disks);
                }
            }
            catch(Exception ex){UpdateLog.Write("hardware.query",ex.Message);}
            try
            {
                using (var s=new System.Management.ManagementObjectSearcher("SELECT EstimatedChargeRemaining,BatteryStatus FROM Win32_Battery"))
                foreach(System.Management.ManagementObject o in s.Get())
                {
                    // Only the first battery is reported. Status 2 appends the on-mains suffix.
                    scan.Battery=Convert.ToString(o["EstimatedChargeRemaining"])+"%"+(Convert.ToInt32(o["BatteryStatus"])==2?" • от сети":"");
                    break;
                }
            }
            catch(Exception ex){UpdateLog.Write("hardware.query",ex.Message);}
            try
            {
                using (var s=new System.Management.ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem"))
                foreach(System.Management.ManagementObject o in s.Get())
                {
                    var boot=System.Management.ManagementDateTimeConverter.ToDateTime(Convert.ToString(o["LastBootUpTime"]));
                    var up=DateTime.Now-boot;
                    // Only the Days and Hours components are kept. An uptime of 1 day 5 h 40 min
                    // reads "1 дн. 5 ч.".
                    scan.Uptime=up.Days+" дн. "+up.Hours+" ч.";
                    break;
                }
            }
            catch(Exception ex){UpdateLog.Write("hardware.query",ex.Message);}
            try
            {
                using (var s = new System.Management.ManagementObjectSearcher("SELECT DeviceID,DeviceName,DriverVersion,DriverProviderName,DeviceClass,DriverDate,InfName,Signer,IsSigned FROM Win32_PnPSignedDriver"))
                foreach(System.Management.ManagementObject o in s.Get())
                {
                    var name=Convert.ToString(o["DeviceName"]); var cls=Convert.ToString(o["DeviceClass"]); var provider=Convert.ToString(o["DriverProviderName"]);
                    // A driver row counts only if the device name is non-blank and DriverVersion
                    // is a non-blank string.
                    if(!string.IsNullOrWhiteSpace(name)&&!string.IsNullOrWhiteSpace(o["DriverVersion"] as string))
                    {
                        // A null IsSigned is treated as unsigned.
                        string signed=Convert.ToBoolean(o["IsSigned"] ?? false)?"подписан":"НЕТ ПОДПИСИ";
                        // The display list is capped at 500 lines and the structured records at
                        // 1200, independently of each other.
                        if(scan.Drivers.Count<500) scan.Drivers.Add(name+" — "+Convert.ToString(o["DriverVersion"])+" ("+provider+", "+signed+", "+cls+")");
                        if(scan.DriverRecords.Count<1200)
                            scan.DriverRecords.Add(new DriverRecord{
                                DeviceId=Convert.ToString(o["DeviceID"]),
                                DeviceName=name,
                                Provider=provider,
                                DeviceClass=cls,
                                Version=Convert.ToString(o["DriverVersion"]),
                                Date=Convert.ToString(o["DriverDate"]),
                                InfName=Convert.ToString(o["InfName"]),
                                Signer=Convert.ToString(o["Signer"]),
                                IsSigned=Convert.ToBoolean(o["IsSigned"] ?? false),
                                Status="installed"});
                    }
                }
            }
            catch(Exception ex){UpdateLog.Write("hardware.query",ex.Message);}
        }

        static void ReadHardwareIds(ScanResult scan)
        {
            try
            {
                // Collects distinct IDs across all devices, case-insensitively, so the
                // machine-wide HardwareIds list holds each ID once.
                var ids = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var s=new System.Management.ManagementObjectSearcher("SELECT DeviceID,Name,Manufacturer,PNPClass,HardwareID,CompatibleID,Status,ConfigManagerErrorCode FROM Win32_PnPEntity"))
                {
                    foreach(System.Management.ManagementObject o in s.Get())
                    {
                        string devId=Convert.ToString(o["DeviceID"]);
                        // Linear search per entity. Devices without a signed-driver row get a new
                        // record with a placeholder status.
                        var installed=scan.DriverRecords.FirstOrDefault(x=>string.Equals(x.DeviceId,devId,StringComparison.OrdinalIgnoreCase));
                        if(installed==null)
                        {
                            installed=new DriverRecord
                            {
                                DeviceId=devId,
                                DeviceName=Convert.ToString(o["Name"]),
                                Provider=Convert.ToString(o["Manufacturer"]),
                                DeviceClass=Convert.ToString(o["PNPClass"]),
                                Status="Данные драйвера отсутствуют"
                            };
                            scan.DriverRecords.Add(installed);
                        }
                        // HardwareID entries come first, then CompatibleID. A missing property
                        // counts as an empty array.
                        var deviceIds = (o["HardwareID"] as string[] ?? new string[0]).Concat(o["CompatibleID"] as string[] ?? new string[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                        installed.Manufacturer = Convert.ToString(o["Manufacturer"]);
                        // Replaces whatever status the record had, including "installed" from
                        // ReadMachine and the placeholder set above.
                        installed.Status = Convert.ToString(o["Status"]);
                        // A missing error code is stored as null, not zero.
                        installed.ProblemCode = o["ConfigManagerErrorCode"]!=null?Convert.ToInt32(o["ConfigManagerErrorCode"]):(int?)null;
                        installed.CompatibleIds = (o["CompatibleID"] as string[] ?? new string[0]).ToList();
                        // Pulls each "SUBSYS_" plus 8-hex-digit token out of the IDs, removes
                        // repeats, and joins them with ", ".
                        installed.Subsys = string.Join(", ", deviceIds.Select(id=>System.Text.RegularExpressions.Regex.Match(id,@"SUBSYS_[A-Fa-f0-9]{8}").Value).Where(x=>x.Length>0).Distinct());
                        if(deviceIds.Length>0)
                        {
                            foreach(string hwid in deviceIds)
                            {
                                var clean=(hwid??"").Trim(); if(clean.Length==0) continue;
                                // The machine-wide list stops at 2500 IDs, and each record keeps
                                // at most 30 of its own.
                                if(ids.Add(clean) && scan.HardwareIds.Count<2500) scan.HardwareIds.Add(clean);
                                if(installed!=null && installed.HardwareIds.Count<30 && !installed.HardwareIds.Contains(clean,StringComparer.OrdinalIgnoreCase)) installed.HardwareIds.Add(clean);
                            }
                        }
                    }
                }
            }
            catch{}
        }

        static void ReadProblemDevices(ScanResult scan)
        {
            try
            {
                // The WQL filter returns only entities reporting a nonzero configuration error.
                // Each one increments the counter and adds a "name — код N" line.
                using(var s=new System.Management.ManagementObjectSearcher("SELECT Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"))
                {
                    foreach(System.Management.ManagementObject o in s.Get())
                    {
                        scan.ProblemDevices++;
                        scan.Problems.Add(Convert.ToString(o["Name"])+" — код "+Convert.ToString(o["ConfigManagerErrorCode"]));
                    }
                }
            }
            catch{}
        }

        static void ReadWindowsUpdates(ScanResult scan)
        {
            try
            {
                foreach (var item in WindowsUpdateAgent.Search())
                {
                    bool isDriver=item.IsDriver;
                    // Only non-optional drivers are preselected. Non-driver updates are marked for
                    // manual automation. A driver subtitle joins the non-blank manufacturer, model
                    // and class with " · ".
                    scan.Findings.Add(new Finding{Title=item.Title,Subtitle=isDriver?(item.IsOptional?"Необязательный официальный драйвер Microsoft":"Рекомендуемый совместимый драйвер Microsoft")+" · "+string.Join(" · ",new[]{item.Manufacturer,item.Model,item.DriverClass}.Where(x=>!string.IsNullOrWhiteSpace(x))):"Системное обновление",Version=item.Version,AvailableDate=item.Date,DriverProvider=item.Manufacturer,DriverClass=item.DriverClass,Source="Windows Update",Severity=item.IsOptional?"Необязательно":"Рекомендуется",Kind=isDriver?"Driver":"Windows",HardwareId=item.HardwareId,UpdateIdentity=item.UpdateId,InstallType="windows_update",AutomationMode=isDriver?"windows_update":"manual",Selected=isDriver&&!item.IsOptional});
                }
            }
            catch(Exception ex){ WindowsUpdateAgent.LastSearchError="Ошибка поиска: "+ex.Message+". Проверьте интернет и состояние Windows Update.";}
        }

        static void ReadLenovoUpdates(ScanResult scan)
        {
            try
            {
                string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),@"Lenovo\Vantage\AddinData\LenovoSystemUpdateAddin\session\available_updates.json");
                // A missing session file is not an error. The method simply adds nothing.
                if(!File.Exists(path)) return;
                string json=File.ReadAllText(path);
                // Pairs each "title" value with the nearest following "Version" value, lazily and
                // case-insensitively. A title containing an escaped quote is cut at that quote.
                foreach(System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(json,"\"title\"\\s*:\\s*\\\"(?<title>[^\\\"]+)\\\"[\\s\\S]*?\\\"Version\\\"\\s*:\\s*\\\"(?<version>[^\\\"]+)\\\"",System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    string title=Decode(m.Groups["title"].Value),version=m.Groups["version"].Value;
                    // An entry counts as firmware if its title contains BIOS or its version starts
                    // with the LZCN prefix. Such entries get kind BIOS and the higher severity.
                    bool firmware=title.IndexOf("BIOS",StringComparison.OrdinalIgnoreCase)>=0 || version.StartsWith("LZCN",StringComparison.OrdinalIgnoreCase);
                    scan.Findings.Add(new Finding{Title=title,Subtitle=firmware?"Прошивка системной платы":"Обновление Lenovo",Version=version,Source="Lenovo Vantage",Severity=firmware?"Важное":"Рекомендуется",Kind=firmware?"BIOS":"OEM",SourceUrl="https://pcsupport.lenovo.com/",Selected=false});
                }
                // Adds a fixed BIOS finding when that version text appears anywhere in the file
                // but no finding already carries it. This covers entries the regex did not pair.
                if(json.IndexOf("LZCN44WW",StringComparison.OrdinalIgnoreCase)>=0 && !scan.Findings.Any(x=>x.Version=="LZCN44WW"))
                    scan.Findings.Add(new Finding{Title="BIOS Update Utility",Subtitle="Официальное обновление Lenovo",Version="LZCN44WW",Source="Lenovo Vantage",Severity="Важное",Kind="BIOS",SourceUrl="https://pcsupport.lenovo.com/",Selected=false});
            }
            catch{}
        }

        /// <summary>
        /// Returns the fallback for a missing, null or whitespace value. Otherwise it returns the
        /// trimmed string form.
        /// </summary>
        static string ReadValue(Microsoft.Win32.RegistryKey k,string name,string fallback){ object v=k.GetValue(name); string s=v==null?"":Convert.ToString(v); return string.IsNullOrWhiteSpace(s)?fallback:s.Trim(); }
        static string ExtractVersion(string s){ var m=System.Text.RegularExpressions.Regex.Match(s,@"\(([0-9][0-9\.]+)\)"); return m.Success?m.Groups[1].Value:"Новое"; }
        static string Decode(string s){ return s.Replace("\\u0026","&").Replace("\\/","/").Replace("\\\"","\""); }
    }
}
