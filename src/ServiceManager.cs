using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;

namespace GarsaTor
{
    /// <summary>
    /// Reads and controls the background Windows service "ElbeVioService" (the embedded
    /// ElbeVio.Service.exe). Control needs administrator rights, so every command runs elevated.
    /// </summary>
    public static class ServiceManager
    {
        public const string Name = "ElbeVioService";
        /// <summary>The service records its last contact and last error under this HKLM key.</summary>
        public const string StatusKey = @"SOFTWARE\GarsaTor\ElbeVioService";

        public sealed class View { public string Label, LastContact, Error; }

        /// <summary>
        /// The service state in Russian (any failure to open the service reads as not installed,
        /// as in TechnicalReport710), the local time of the last server contact or "нет данных",
        /// and the last error, empty after a successful contact.
        /// </summary>
        public static View Read()
        {
            var view = new View { LastContact = "нет данных", Error = "" };
            try { using (var service = new ServiceController(Name)) view.Label = Label(service.Status); }
            catch { view.Label = "Служба не установлена"; }
            try
            {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = root.OpenSubKey(StatusKey))
                {
                    if (key == null) return view;
                    DateTime contact;
                    if (DateTime.TryParse(Convert.ToString(key.GetValue("LastContact")), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out contact)) view.LastContact = contact.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                    view.Error = Convert.ToString(key.GetValue("LastError")) ?? "";
                }
            }
            catch (Exception ex) { view.Error = ex.Message; }
            return view;
        }

        static string Label(ServiceControllerStatus status)
        {
            switch (status)
            {
                case ServiceControllerStatus.Running: return "Служба работает";
                case ServiceControllerStatus.Stopped: return "Служба остановлена";
                case ServiceControllerStatus.StartPending: return "Служба запускается";
                case ServiceControllerStatus.StopPending: return "Служба останавливается";
                case ServiceControllerStatus.Paused: return "Служба приостановлена";
                default: return "Служба: " + status;
            }
        }

        /// <summary>
        /// "install" enrolls with the server and installs the embedded program (it starts the
        /// service itself); "start", "restart" and "stop" run the Windows service tools elevated.
        /// </summary>
        public static void Execute(string command)
        {
            string sc = Path.Combine(Environment.SystemDirectory, "sc.exe"), net = Path.Combine(Environment.SystemDirectory, "net.exe");
            switch (command)
            {
                case "install": ServiceBridge.ConfigureAndInstall(); break;
                case "start": Elevate(sc, "start " + Name); break;
                // net waits until the service has stopped, so the start that follows can succeed.
                case "stop": Elevate(net, "stop " + Name); break;
                case "restart": Elevate(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/c \"\"" + net + "\" stop " + Name + " & \"" + sc + "\" start " + Name + "\""); break;
                default: throw new ArgumentException("Неизвестная команда службы: " + command);
            }
        }

        public static void Elevate(string file, string args)
        {
            var process = Process.Start(new ProcessStartInfo { FileName = file, Arguments = args, Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
            try
            {
                if (process == null) throw new InvalidOperationException("Cannot start service setup.");
                process.WaitForExit();
                // Exit codes 1073 and 1056 are accepted alongside 0; any other code throws.
                if (process.ExitCode != 0 && process.ExitCode != 1073 && process.ExitCode != 1056) throw new InvalidOperationException(file + " returned " + process.ExitCode);
            }
            finally { if (process != null) process.Dispose(); }
        }
    }
}
