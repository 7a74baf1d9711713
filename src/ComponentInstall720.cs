using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace GarsaTor
{
    /// <summary>
    /// Game runtime components installed through WinGet. The key is the WinGet package id; only
    /// keys of this catalog are installed by the elevated --install-component worker.
    /// </summary>
    public static class ComponentInstall720
    {
        // Key, name, architecture and the pattern of the component's "Programs and Features" name
        // (empty where the component registers none, as the DirectX runtime).
        static readonly string[][] Known = {
            new[] { "Microsoft.VCRedist.2015+.x64", "Microsoft Visual C++ 2015–2022 x64", "x64", @"^Microsoft Visual C\+\+ 2015-20\d\d Redistributable \(x64\)" },
            new[] { "Microsoft.VCRedist.2015+.x86", "Microsoft Visual C++ 2015–2022 x86", "x86", @"^Microsoft Visual C\+\+ 2015-20\d\d Redistributable \(x86\)" },
            new[] { "Microsoft.VCRedist.2013.x64", "Microsoft Visual C++ 2013 x64", "x64", @"^Microsoft Visual C\+\+ 2013 Redistributable \(x64\)" },
            new[] { "Microsoft.VCRedist.2013.x86", "Microsoft Visual C++ 2013 x86", "x86", @"^Microsoft Visual C\+\+ 2013 Redistributable \(x86\)" },
            new[] { "Microsoft.VCRedist.2012.x64", "Microsoft Visual C++ 2012 x64", "x64", @"^Microsoft Visual C\+\+ 2012 Redistributable \(x64\)" },
            new[] { "Microsoft.VCRedist.2012.x86", "Microsoft Visual C++ 2012 x86", "x86", @"^Microsoft Visual C\+\+ 2012 Redistributable \(x86\)" },
            new[] { "Microsoft.VCRedist.2010.x64", "Microsoft Visual C++ 2010 x64", "x64", @"^Microsoft Visual C\+\+ 2010\s+x64 Redistributable" },
            new[] { "Microsoft.VCRedist.2010.x86", "Microsoft Visual C++ 2010 x86", "x86", @"^Microsoft Visual C\+\+ 2010\s+x86 Redistributable" },
            new[] { "Microsoft.DotNet.DesktopRuntime.8", ".NET Desktop Runtime 8", "x64", @"^Microsoft Windows Desktop Runtime - 8\..* \(x64\)" },
            new[] { "Microsoft.DirectX", "DirectX legacy runtime", "neutral", "" },
            new[] { "Nvidia.PhysX", "NVIDIA PhysX", "neutral", @"^NVIDIA PhysX" } };

        /// <summary>
        /// x64 components are offered only on a 64-bit Windows, as in EssentialComponents718.
        /// </summary>
        public static IEnumerable<Component720> Catalog()
        {
            return Known.Where(k => k[2] != "x64" || Environment.Is64BitOperatingSystem).Select(k => new Component720 { Key = k[0], Name = k[1], Architecture = k[2] }).ToList();
        }

        /// <summary>
        /// Installed "name version" entries matching the component, from the machine's uninstall
        /// lists in both registry views; none means presence is not confirmed.
        /// </summary>
        public static string[] Read(Component720 component)
        {
            var known = Known.FirstOrDefault(k => k[0] == component.Key);
            if (known == null || known[3] == "") return new string[0];
            var found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (uninstall == null) continue;
                        foreach (var name in uninstall.GetSubKeyNames())
                            using (var entry = uninstall.OpenSubKey(name))
                            {
                                string display = entry == null ? null : Convert.ToString(entry.GetValue("DisplayName"));
                                // Entries marked as system components are parts of a bundle, not the bundle itself.
                                if (string.IsNullOrWhiteSpace(display) || !Regex.IsMatch(display, known[3]) || Convert.ToString(entry.GetValue("SystemComponent")) == "1") continue;
                                string version = Convert.ToString(entry.GetValue("DisplayVersion"));
                                found.Add(string.IsNullOrWhiteSpace(version) || display.Contains(version) ? display : display + " " + version);
                            }
                    }
                }
                catch (System.Security.SecurityException) { }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Installs or upgrades one catalog component and writes the ComponentResult720 report that
        /// the window reads. WinGet's "already up to date" gives "skipped"; a success that leaves a
        /// detectable component absent gives "unconfirmed"; a WinGet error gives "failed".
        /// </summary>
        public static void Execute(string key, string reportPath)
        {
            var component = Catalog().FirstOrDefault(c => c.Key == key);
            if (component == null) throw new InvalidOperationException("Компонент не входит в каталог ElbeVio: " + key);
            var result = new ComponentResult720 { Key = key, Before = Read(component), Log = WingetLogs() };
            try
            {
                result.ExitCode = WingetPackageInstaller.Install(key);
                result.After = Read(component);
                result.Reboot = result.ExitCode == 3010 || result.ExitCode == 1641;
                if (result.ExitCode == 259) { result.State = "skipped"; result.Message = "Установлена актуальная версия."; }
                else if (result.After.Length == 0 && Known.First(k => k[0] == key)[3] != "") { result.State = "unconfirmed"; result.Message = "WinGet завершил работу, но компонент не найден среди установленных программ."; }
                else { result.State = "installed"; result.Message = result.Reboot ? "Установлено, нужна перезагрузка." : "Установлено."; }
            }
            catch (Exception ex) { result.State = "failed"; result.Message = ex.Message; result.ExitCode = -1; result.After = Read(component); }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath)));
            File.WriteAllText(reportPath, new JavaScriptSerializer().Serialize(result), Encoding.UTF8);
        }

        static string WingetLogs()
        {
            string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Packages\Microsoft.DesktopAppInstaller_8wekyb3d8bbwe\LocalState\DiagOutputDir");
            return Directory.Exists(logs) ? logs : "";
        }
    }
}
