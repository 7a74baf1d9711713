using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace ElbeVio.Service
{
    /// <summary>
    /// ElbeVio.Service.exe. With --install "&lt;config&gt;" (run elevated by ServiceManager.Elevate)
    /// it installs and starts the Windows service "ElbeVioService"; started by the service
    /// control manager it runs the command worker. It has no window or tray.
    /// </summary>
    public static class Program
    {
        public const string Name = "ElbeVioService";

        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--install")
            {
                try { Install(args[1], ServiceConfig.DefaultPath); return 0; }
                catch (Exception ex) { try { ServiceStatus.Error(ex.Message); } catch { } Console.Error.WriteLine(ex.Message); return 1; }
            }
            ServiceBase.Run(new BackgroundService());
            return 0;
        }

        /// <summary>
        /// Checks the enrollment, moves it to where the service reads it, copies this EXE beside it,
        /// registers that copy as an automatic service (updating an existing registration) and
        /// starts it. The original file is deleted by ServiceBridge.
        /// </summary>
        public static void Install(string source, string target)
        {
            var config = ServiceConfig.Read(source);
            config.Save(target);
            // The service runs as LocalSystem, so it runs from the configuration's folder and not from
            // the user's writable copy. A running service holds its EXE open: an identical copy stays,
            // another one is replaced once the service has stopped.
            string self = Process.GetCurrentProcess().MainModule.FileName, exe = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(target)), "ElbeVio.Service.exe"), sc = Path.Combine(Environment.SystemDirectory, "sc.exe");
            if (!File.Exists(exe) || !File.ReadAllBytes(exe).SequenceEqual(File.ReadAllBytes(self)))
            {
                try { using (var running = new ServiceController(Name)) if (running.Status == ServiceControllerStatus.Running) { running.Stop(); running.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); } }
                catch (InvalidOperationException) { } // not installed yet
                File.Copy(self, exe, true);
            }
            string settings = " binPath= \"\\\"" + exe + "\\\"\" start= auto DisplayName= \"ElbeVio Service\"";
            // 1073: the service exists already, so its registration is updated instead.
            int code = Run(sc, "create " + Name + settings);
            if (code == 1073) code = Run(sc, "config " + Name + settings);
            if (code != 0) throw new InvalidOperationException("sc.exe вернул код " + code + ".");
            Run(sc, "description " + Name + " \"ElbeVio: команды из личного кабинета и разрешённая фоновая диагностика.\"");
            using (var service = new ServiceController(Name))
            {
                if (service.Status == ServiceControllerStatus.Running) { service.Stop(); service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); }
                service.Start(); service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }

        static int Run(string file, string args)
        {
            using (var process = Process.Start(new ProcessStartInfo { FileName = file, Arguments = args, UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }

    /// <summary>
    /// The service: one worker round at start, then one a minute, until stopped. The
    /// configuration is read at each start, so a reinstall takes effect on restart.
    /// </summary>
    public sealed class BackgroundService : ServiceBase
    {
        readonly ManualResetEvent stopping = new ManualResetEvent(false);
        Thread thread;

        public BackgroundService() { ServiceName = Program.Name; CanStop = true; CanShutdown = true; }

        protected override void OnStart(string[] args)
        {
            CommandWorker worker;
            try { worker = new CommandWorker(ServiceConfig.Read(ServiceConfig.DefaultPath)); }
            catch (Exception ex) { ServiceStatus.Error(ex.Message); throw; }
            stopping.Reset();
            thread = new Thread(() => { do worker.Cycle(); while (!stopping.WaitOne(TimeSpan.FromMinutes(1))); }) { IsBackground = true, Name = "ElbeVio commands" };
            thread.Start();
        }

        protected override void OnStop() { stopping.Set(); if (thread != null) thread.Join(TimeSpan.FromSeconds(20)); }
        protected override void OnShutdown() { OnStop(); }
    }
}
