/*
 * Installs or upgrades one WinGet package by exact id. It chooses between the two by first asking
 * WinGet whether the package is already listed. Both branches share the same argument tail and the
 * Run helper, which waits with a timeout and returns the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace GarsaTor
{
    /// <summary>
    /// Installs or upgrades a WinGet package at machine scope.
    /// The package identifier must match a strict pattern before WinGet is run.
    /// </summary>
    public static class WingetPackageInstaller
    {
        public static int Install(string packageId)
        {
            // The id must be 3 to 120 characters long, start with a letter or digit, and contain
            // only letters, digits, dot, underscore, plus and hyphen; "ab" fails as too short.
            // Quotes and spaces are excluded, so the quoted id can't split the command line.
            if (!Regex.IsMatch(packageId ?? "", "^[A-Za-z0-9][A-Za-z0-9._+-]{2,119}$"))
                throw new InvalidOperationException("Некорректный WinGet Package ID.");
            string winget = FindWinget();
            if (winget == null)
                throw new InvalidOperationException("Windows App Installer (WinGet) не найден. Установите обновления Microsoft Store.");
            string args = " --id \"" + packageId + "\" --exact --source winget --accept-package-agreements --accept-source-agreements --disable-interactivity";
            // A zero exit from list means the package is treated as present. Any other code,
            // including a failure of list itself, leads to a fresh install.
            int show = Run(winget, "list --id \"" + packageId + "\" --exact --source winget --disable-interactivity", 300000);
            int code;
            if (show == 0)
            {
                code = Run(winget, "upgrade" + args + " --silent --scope machine", 3600000);
                // Exit codes 0, 3010 and 1641 count as success and are returned unchanged.
                if (code != 0 && code != 3010 && code != 1641)
                {
                    // This one WinGet code is reported to the caller as 259 instead of as an
                    // exception.
                    if (code == -1978335189) return 259; // already up to date
                    throw new InvalidOperationException("WinGet не обновил " + packageId + ". Код: " + code + ".");
                }
            }
            else
            {
                code = Run(winget, "install" + args + " --silent --scope machine", 3600000);
                if (code != 0 && code != 3010 && code != 1641)
                    throw new InvalidOperationException("WinGet не установил " + packageId + ". Код: " + code + ".");
            }
            return code;
        }

        private static int Run(string file, string args, int timeout)
        {
            using (Process p = Process.Start(new ProcessStartInfo { FileName = file, Arguments = args, UseShellExecute = false, CreateNoWindow = true }))
            {
                if (p == null) throw new InvalidOperationException("Не удалось запустить WinGet.");
                // The timeout is in milliseconds: 300000 (5 minutes) for list and 3600000 (60
                // minutes) for install or upgrade.
                if (!p.WaitForExit(timeout)) { try { p.Kill(); } catch { } throw new TimeoutException("WinGet не завершил операцию вовремя."); }
                return p.ExitCode;
            }
        }

        private static string FindWinget()
        {
            string windowsApps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\WindowsApps\\winget.exe");
            if (File.Exists(windowsApps)) return windowsApps;
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string root in path.Split(Path.PathSeparator))
            {
                try { string candidate = Path.Combine(root.Trim(), "winget.exe"); if (File.Exists(candidate)) return candidate; } catch { }
            }
            return null;
        }
    }
}
