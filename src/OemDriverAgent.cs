/*
 * Runs a hardware vendor's own driver-update command-line tool for one of three fixed keys.
 * Install looks the key up in Definitions and searches that entry's candidate paths. If no path
 * exists, it installs the tool through WinGet and searches again. The executable it finds must
 * pass an Authenticode check and a publisher check before it starts with the entry's arguments,
 * and it gets up to 60 minutes to finish. IsInstalled uses the same path search, so it is true
 * only when some candidate file exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace GarsaTor
{
    /// <summary>
    /// Uses only the vendor's supported command-line update interface.
    /// </summary>
    public static class OemDriverAgent
    {
        /// <summary>
        /// One supported tool. Key is the lookup name, Publisher is the text required in the
        /// signer's certificate subject, WingetId is the package installed when the tool is absent,
        /// and Paths are candidate executables tried in order.
        /// </summary>
        private sealed class Definition
        {
            public string Key;
            public string Publisher;
            public string WingetId;
            public string Arguments;
            public string[] Paths;
        }

        /// <summary>
        /// Keys are matched case-insensitively. Paths may hold environment variables such as
        /// %ProgramFiles%, which are expanded at lookup time, and an earlier path wins over a later
        /// one.
        /// </summary>
        private static readonly Definition[] Definitions = new Definition[]
        {
            new Definition { Key = "dell_dcu", Publisher = "Dell", WingetId = "Dell.CommandUpdate", Arguments = "/applyUpdates -silent -updateType=driver -reboot=disable", Paths = new string[] { "%ProgramFiles%\\Dell\\CommandUpdate\\dcu-cli.exe", "%ProgramFiles(x86)%\\Dell\\CommandUpdate\\dcu-cli.exe" } },
            new Definition { Key = "hp_hpia", Publisher = "HP", WingetId = "HP.ImageAssistant", Arguments = "/Operation:Analyze /Action:Install /Category:Drivers /Selection:All /Silent /Noninteractive", Paths = new string[] { "C:\\SWSetup\\HPImageAssistant\\HPImageAssistant.exe", "%ProgramFiles%\\HP\\HP Image Assistant\\HPImageAssistant.exe", "%ProgramFiles(x86)%\\HP\\HP Image Assistant\\HPImageAssistant.exe" } },
            new Definition { Key = "lenovo_tvsu", Publisher = "Lenovo", WingetId = "Lenovo.SystemUpdate", Arguments = "/CM -search A -action INSTALL -packagetypes 2 -includerebootpackages 3 -noreboot -noicon -nolicense", Paths = new string[] { "%ProgramFiles(x86)%\\Lenovo\\System Update\\tvsu.exe", "%ProgramFiles%\\Lenovo\\System Update\\tvsu.exe" } }
        };

        public static bool IsInstalled(string key)
        {
            return Find(key) != null;
        }

        public static int Install(string key)
        {
            Definition d = Definitions.FirstOrDefault(x => String.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (d == null) throw new InvalidOperationException("Неизвестный OEM-агент: " + key);
            string file = Find(key);
            if (file == null)
            {
                // Bootstrap throws on any WinGet failure, so the second Find runs only after
                // WinGet exited with 0.
                Bootstrap(d);
                file = Find(key);
            }
            if (file == null) throw new InvalidOperationException("Официальный агент " + d.WingetId + " установлен, но его исполняемый файл не найден.");
            VerifyPublisher(file, d.Publisher);
            // For lenovo_tvsu, the entry's arguments go to DriverCoverage712.LenovoPolicy and only
            // /CM goes on the command line. For other keys the using gets null, which C# permits
            // and which disposes nothing. Because of the nesting, the policy object is disposed
            // only after the process has exited and been disposed.
            using (d.Key == "lenovo_tvsu" ? DriverCoverage712.LenovoPolicy(d.Arguments) : null)
            using (Process p = Process.Start(new ProcessStartInfo { FileName = file, Arguments = d.Key == "lenovo_tvsu" ? "/CM" : d.Arguments, UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(file) }))
            {
            // 3600000 ms is 60 minutes. On timeout the kill is attempted and any error from it is
            // ignored, so the timeout exception still reaches the caller.
            if (!p.WaitForExit(3600000)) { try { p.Kill(); } catch { } throw new TimeoutException("OEM-утилита не завершилась за 60 минут."); }
            // Install returns whatever DriverCoverage712.NormalizeOemExit makes of the key and the
            // raw exit code, not the raw code itself.
            return DriverCoverage712.NormalizeOemExit(d.Key, p.ExitCode);
            }
        }

        private static string Find(string key)
        {
            Definition d = Definitions.FirstOrDefault(x => String.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (d == null) return null;
            foreach (string raw in d.Paths)
            {
                string candidate = Environment.ExpandEnvironmentVariables(raw);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        private static void Bootstrap(Definition d)
        {
            string winget = FindWinget();
            if (winget == null)
                throw new InvalidOperationException("Для автоматической установки официального OEM-агента нужен Windows App Installer (WinGet). Установите системные обновления Microsoft Store и повторите.");
            string args = "install --id " + d.WingetId + " --exact --source winget --silent --scope machine --accept-package-agreements --accept-source-agreements --disable-interactivity";
            using (Process p = Process.Start(new ProcessStartInfo { FileName = winget, Arguments = args, UseShellExecute = false, CreateNoWindow = true }))
            {
                if (!p.WaitForExit(1800000)) { try { p.Kill(); } catch { } throw new TimeoutException("WinGet не завершил установку OEM-агента за 30 минут."); }
                if (p.ExitCode != 0) throw new InvalidOperationException("WinGet не установил " + d.WingetId + ". Код: " + p.ExitCode + ".");
            }
        }

        private static string FindWinget()
        {
            string windowsApps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\WindowsApps\\winget.exe");
            if (File.Exists(windowsApps)) return windowsApps;
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string root in path.Split(Path.PathSeparator))
            {
                // Path.Combine can throw on a malformed PATH entry; such entries are skipped
                // instead of ending the search.
                try { string candidate = Path.Combine(root.Trim(), "winget.exe"); if (File.Exists(candidate)) return candidate; } catch { }
            }
            return null;
        }

        private static void VerifyPublisher(string file, string expected)
        {
            // Two checks run in order: the whole signature through AuthenticodeVerifier.IsTrusted,
            // then the signer's subject. The subject test is a case-insensitive substring search,
            // so a subject "CN=Example Corp, O=Example Corp" passes for expected "example".
            if (!AuthenticodeVerifier.IsTrusted(file))
                throw new InvalidOperationException("Цифровая подпись OEM-утилиты недействительна.");
            try
            {
                using (X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file)))
                    if (cert.Subject.IndexOf(expected, StringComparison.OrdinalIgnoreCase) < 0)
                        throw new InvalidOperationException("Издатель OEM-утилиты не совпал: " + cert.Subject);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Only CryptographicException is translated here; it is raised when the signer
                // certificate can't be read from the file. The publisher-mismatch exception above
                // passes through unchanged.
                throw new InvalidOperationException("OEM-утилита не имеет проверяемой подписи.");
            }
        }
    }
}
