using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace GarsaTor {
    /// <summary>
    /// Privileged operations of the install pipeline and the worker flag of this EXE that runs
    /// each one (Program.cs).
    /// </summary>
    public static class OperationRegistry {
        static readonly Dictionary<string, string> flags = new Dictionary<string, string> {
            { "install_windows_update", "--install-file" }, { "install_oem_agent", "--install-oem" },
            { "install_verified_driver_package", "--install-verified" }, { "install_winget_package", "--install-winget" } };
        public static string Find(string key) { string flag; if (!flags.TryGetValue(key ?? "", out flag)) throw new InvalidOperationException("Неизвестная системная операция: " + key); return flag; }
    }

    public static class OperationRunner {
        /// <summary>
        /// Starts this EXE elevated with the worker flag and the quoted arguments, and waits for it.
        /// ElevateSelfWait turns a nonzero exit into an exception that carries the worker's logged
        /// reason, so a return means exit code 0.
        /// </summary>
        public static int Run(string flag, params string[] arguments) {
            MainWindow.ElevateSelfWait(flag + string.Concat(arguments.Select(argument => " \"" + argument + "\"")));
            return 0;
        }
    }

    public static class SystemRepair {
        public static class SystemRestoreHelper {
            /// <summary>
            /// Stops before anything is changed when a Windows policy turns System Restore off,
            /// since managed driver changes need a restore point.
            /// </summary>
            public static void PrepareForRepairOrThrow() {
                using (var policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore"))
                    if (policy != null && Convert.ToInt32(policy.GetValue("DisableSR", 0)) == 1)
                        throw new InvalidOperationException("Точки восстановления отключены политикой компьютера. Установка драйверов не начата.");
            }
            /// <summary>Creates the restore point through the elevated --restore worker.</summary>
            public static void CreatePointOrThrow(string description) {
                MainWindow.ElevateSelfWait("--restore");
                Journal714.Record("system.restore_point", "completed", description);
            }
        }
    }
}
