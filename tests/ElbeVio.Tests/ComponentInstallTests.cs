/*
 * Checks how ComponentInstall720 limits installs to its catalogue, detects a component from the
 * machine's Uninstall registry entries, and writes a JSON report of what WinGet and Windows show.
 * The presence test writes real keys under HKEY_LOCAL_MACHINE and removes them in a finally block.
 * The report test puts a shell script named winget.exe first on PATH, so its exit code controls
 * the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using GarsaTor;
using Microsoft.Win32;
using Xunit;

namespace ElbeVio.Tests
{
    public class ComponentInstallTests
    {
        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE whose subkeys list installed programs.
        /// </summary>
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// First throws if the catalogue has no entry with this key.
        /// </summary>
        static Component720 Redistributable() => ComponentInstall720.Catalog().First(c => c.Key == "Microsoft.VCRedist.2015+.x86");

        [Fact]
        public void KeyOutsideTheCatalogIsNotInstalled()
        {
            string report = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            // An unknown key is refused before any report file is written.
            Assert.Throws<InvalidOperationException>(() => ComponentInstall720.Execute("Some.Other.Package", report));
            Assert.False(File.Exists(report));
        }

        [Fact]
        public void PresenceIsReadFromTheInstalledProgramsOnly()
        {
            string[] names = { "ElbeVioTest-A", "ElbeVioTest-B", "ElbeVioTest-C" };
            try
            {
                // The only entry that should count: the matching architecture, and not marked
                // SystemComponent.
                Entry(names[0], "Microsoft Visual C++ 2015-2022 Redistributable (x86) - 14.38.33130", "14.38.33130.0", false);
                // A bundle part and another architecture are not the component.
                Entry(names[1], "Microsoft Visual C++ 2015-2022 Redistributable (x86) - 14.40.1", "14.40.1", true);
                // Same version as the first entry, but another architecture.
                Entry(names[2], "Microsoft Visual C++ 2015-2022 Redistributable (x64) - 14.38.33130", "14.38.33130.0", false);
                // Read returns DisplayName and DisplayVersion joined by a space, one string for
                // each matching entry.
                Assert.Equal(new[] { "Microsoft Visual C++ 2015-2022 Redistributable (x86) - 14.38.33130 14.38.33130.0" }, ComponentInstall720.Read(Redistributable()));
            }
            finally { foreach (var name in names) Registry.LocalMachine.DeleteSubKeyTree(Uninstall + "\\" + name, false); }
        }

        /// <summary>
        /// Through a stand-in winget.exe on PATH: an install WinGet reports as done, but that leaves
        /// the component undetected, is "unconfirmed"; a WinGet error is "failed". Neither counts as
        /// installed in the window.
        /// </summary>
        [Fact]
        public void ReportStatesFollowWhatWingetAndWindowsShow()
        {
            // Keeps the original PATH so the finally block can restore it.
            string folder = Path.Combine(Path.GetTempPath(), "winget-" + Guid.NewGuid().ToString("N")), path = Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(folder);
            // The script fails "list" with exit code 1, so the component is never found installed;
            // any other command exits with the number stored in the file "code" beside it.
            File.WriteAllText(Path.Combine(folder, "winget.exe"), "#!/bin/sh\ncase \"$1\" in list) exit 1;; *) exit $(cat \"$(dirname \"$0\")/code\");; esac\n");
            // Marking the script executable with chmod needs a Unix-like host.
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(folder, "winget.exe")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
            try
            {
                string report = Path.Combine(folder, "report.json");
                // Exit code 0: WinGet reports success, but detection still finds nothing, so the
                // state is "unconfirmed".
                File.WriteAllText(Path.Combine(folder, "code"), "0");
                ComponentInstall720.Execute(Redistributable().Key, report);
                var result = new JavaScriptSerializer().Deserialize<ComponentResult720>(File.ReadAllText(report));
                Assert.Equal(new[] { "Microsoft.VCRedist.2015+.x86", "unconfirmed" }, new[] { result.Key, result.State });

                // Exit code 5: the state becomes "failed" and the message carries the code.
                File.WriteAllText(Path.Combine(folder, "code"), "5");
                ComponentInstall720.Execute(Redistributable().Key, report);
                result = new JavaScriptSerializer().Deserialize<ComponentResult720>(File.ReadAllText(report));
                Assert.Equal("failed", result.State);
                Assert.Contains("Код: 5", result.Message);
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(folder, true); }
        }

        /// <summary>
        /// Creates an Uninstall subkey with a name and version, and with SystemComponent set to 1
        /// when requested.
        /// </summary>
        static void Entry(string key, string name, string version, bool systemComponent)
        {
            using (var entry = Registry.LocalMachine.CreateSubKey(Uninstall + "\\" + key))
            {
                entry.SetValue("DisplayName", name); entry.SetValue("DisplayVersion", version);
                if (systemComponent) entry.SetValue("SystemComponent", 1, RegistryValueKind.DWord);
            }
        }
    }
}
