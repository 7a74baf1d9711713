/*
 * Serves as the one entry point for both the windowed app and its helper worker modes. When the
 * first argument names a worker mode, Main runs that job, most after a license or permit check,
 * writes any result to a file and returns. A thrown exception sets exit code 1, is logged, and is
 * shown to the user only for modes outside the quiet list. The update-complete and update-recovery
 * modes, and unmatched arguments, fall through to normal startup, which may hand off to a working
 * copy of the executable before the WPF app is built and run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Security.Cryptography;
using WinForms = System.Windows.Forms;

namespace GarsaTor {
  public sealed class App : System.Windows.Application {
    [STAThread] public static void Main() {
      var argv = Environment.GetCommandLineArgs();
      if (argv.Length > 1) {
        try {
          // More than four elements are needed because argv[0] is the executable; the next three
          // are passed to ApplyUpdate.
          if (argv[1] == "--apply-update" && argv.Length > 4) {
            // A process id that does not parse becomes 0 rather than failing the update.
            int pid; if (!int.TryParse(argv[3], out pid)) pid = 0;
            ClientUpdater.ApplyUpdate(argv[2], pid, argv[4]);
            return;
          } else if (argv[1] == "--update-complete") {
            // With no version argument, the installed version is recorded.
            HistoryStore.Add("app_update", argv.Length > 2 ? argv[2] : LicenseClient.AppVersion, "replacement completed");
            UpdateLog.Write("startup.update_complete", argv.Length > 2 ? argv[2] : LicenseClient.AppVersion);
            ClientUpdater.CleanupAfterUpdate();
          } else if (argv[1] == "--update-recovery") {
            UpdateLog.Write("startup.recovery", "Старая версия восстановлена после ошибки обновления");
            System.Windows.MessageBox.Show(
              "Новая версия не смогла заменить приложение. Старая версия восстановлена.\n\nPulse Care снова покажет окно обновления. Если ошибка повторится, передайте поддержке журнал:\n" + UpdateLog.PathValue,
              "ElbeVio — восстановление", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
          } else if (argv[1] == "--repair713" && argv.Length == 4) {
            // wifi_restore runs without the license and feature checks that the other repair kinds
            // go through; audio needs audio_repair and every other kind needs network_repair.
            if (argv[2] == "wifi_restore") { Repairs713.Worker(argv[2], argv[3]); }
            else {
              if (!LicenseClient.TryRestoreAndValidate()) { throw new InvalidOperationException("Войдите в ElbeVio перед восстановлением."); }
              GameBoost713.RequireFeature(argv[2] == "audio" ? "audio_repair" : "network_repair");
              Repairs713.Worker(argv[2], argv[3]);
            }
            return;
          } else if (argv[1] == "--restore") { NativeTasks.CreateRestorePoint(); return; }
          else if (argv[1] == "--backup" && argv.Length > 2) {
            if (!LicenseClient.TryRestoreAndValidate()) { throw new InvalidOperationException("Войдите в ElbeVio."); }
            GameBoost713.RequireFeature("backup"); NativeTasks.BackupDrivers(argv[2]);
            return;
          }
          else if (argv[1] == "--install-file" && argv.Length > 2) {
            if (argv.Length != 4) { throw new InvalidOperationException("Нет операции установки."); }
            // The same lines from the input file are both authorized against the permit in argv[3]
            // and passed to Install.
            string[] _i713 = System.IO.File.ReadAllLines(argv[2], Encoding.UTF8);
            DriverPermits713.AuthorizeWorker(argv[3], "windows_update", _i713);
            int installed = WindowsUpdateAgent.Install(_i713);
            try {
              // The result file starts with 'installed count|reboot flag', for example '2|1' for
              // two updates and a pending reboot. Then comes one line per outcome, with id and
              // title Base64-encoded so a '|' inside them cannot split the fields.
              var outcomes = new List<string> { installed + "|" + (WindowsUpdateAgent.LastRebootRequired ? "1" : "0") };
              outcomes.AddRange(WindowsUpdateAgent.LastOutcomes.Select(x =>
                Convert.ToBase64String(Encoding.UTF8.GetBytes(x.UpdateId ?? "")) + "|" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(x.Title ?? "")) + "|" +
                x.ResultCode.ToString(CultureInfo.InvariantCulture) + "|" +
                x.HResult.ToString(CultureInfo.InvariantCulture)));
              System.IO.File.WriteAllLines(argv[2] + ".result", outcomes.ToArray(), Encoding.UTF8);
              // The input file is removed only after the result file is written. A failure in
              // either step is swallowed, so the exit code stays unset by this branch.
              System.IO.File.Delete(argv[2]);
            } catch { }
            return;
          }
          else if (argv[1] == "--install-oem" && argv.Length > 3) {
            // This mode always throws, so it ends in the failure path with exit code 1.
            throw new InvalidOperationException("Массовая установка OEM не поддерживает учёт отдельных пакетов. Используйте готовые драйверы Windows Update.");
          }
          else if (argv[1] == "--install-verified" && argv.Length > 2) {
            if (argv.Length != 4) { throw new InvalidOperationException("Нет операции установки."); }
            string[] _mfinal = System.IO.File.ReadAllLines(argv[2], Encoding.UTF8);
            if (_mfinal.Length < 2) { throw new InvalidOperationException("Повреждён манифест."); }
            // The manifest's second entry is Base64 text that is decoded and authorized, and
            // Install is then given the whole file path.
            DriverPermits713.AuthorizeWorker(argv[3], "verified_package", new[] { Encoding.UTF8.GetString(Convert.FromBase64String(_mfinal[1])) });
            int exitCode = VerifiedDriverPackageInstaller.Install(argv[2]);
            System.IO.File.WriteAllText(argv[2] + ".result", exitCode.ToString(CultureInfo.InvariantCulture), Encoding.UTF8);
            return;
          }
          else if (argv[1] == "--install-component" && argv.Length == 4) {
            if (!LicenseClient.TryRestoreAndValidate() || !UpdateTrust.LeaseValid) { throw new InvalidOperationException("Нужна действующая сессия ElbeVio."); }
            GameBoost713.RequireFeature("driver_install"); ComponentInstall720.Execute(argv[2], argv[3]);
            return;
          }
          else if (argv[1] == "--install-winget" && argv.Length > 3) {
            // The exit code goes to the path in argv[3], not to a .result file beside the input.
            int exitCode = WingetPackageInstaller.Install(argv[2]);
            System.IO.File.WriteAllText(argv[3], exitCode.ToString(CultureInfo.InvariantCulture), Encoding.UTF8);
            return;
          }
        } catch (Exception ex) {
          Environment.ExitCode = 1;
          UpdateLog.Write("worker.failed", (argv.Length > 1 ? argv[1] : "unknown") + " · " + ex.ToString());
          // Listed worker modes fail with only the log entry and exit code; --repair713 and any
          // unlisted mode still show a message box.
          bool quiet = argv.Length > 1 && new[] { "--restore", "--backup", "--install-file", "--install-oem", "--install-verified", "--install-winget", "--install-component", "--apply-update" }.Contains(argv[1]);
          if (!quiet) {
            System.Windows.MessageBox.Show("Операция не выполнена:\n" + ex.Message + "\n\nЖурнал: " + UpdateLog.PathValue, "ElbeVio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
          }
          return;
        }
      }
      try {
        string currentPath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
        string workingCopy = ClientLaunchLocation713.PrepareWorkingCopy(currentPath,
          Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ElbeVio","ClientRuns"),
          Path.GetTempPath());
        // A non-null working copy is started through the shell and this process exits. A null
        // return continues startup from the current path.
        if (workingCopy != null) {
          Process started = Process.Start(new ProcessStartInfo { FileName=workingCopy, WorkingDirectory=Path.GetDirectoryName(workingCopy), UseShellExecute=true });
          if (started==null) throw new IOException("Не удалось запустить рабочую копию.");
          return;
        }
      } catch (Exception ex) {
        System.Windows.MessageBox.Show("Сохраните EXE в отдельную обычную папку перед запуском. " + ex.Message, "ElbeVio");
        return;
      }
      AppDomain.CurrentDomain.UnhandledException += (sender, e) => { UpdateLog.Write("fatal.appdomain", e.ExceptionObject); };
      // Startup stops without a window when BeginInstance reports false.
      if (!ModernUi713.BeginInstance()) return;
      var app = new App();
      ModernUi713.ApplyApplication(app);
      try { GameBoost713.Recover(); }
      catch (Exception ex) {
        System.Windows.MessageBox.Show("Не удалось прочитать восстановление Game Boost: " + ex.Message, "ElbeVio");
      }
      PulseLocalization.EnsureFirstRunLanguage();
      app.DispatcherUnhandledException += (sender, e) => {
        UpdateLog.Write("fatal.dispatcher", e.Exception.ToString());
        System.Windows.MessageBox.Show("ElbeVio остановил ошибочную операцию, чтобы приложение не исчезло молча.\n\n" + e.Exception.Message + "\n\nЖурнал: " + UpdateLog.PathValue,
          "ElbeVio — ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        // Marking the exception handled stops it from ending the process unreported, and the
        // Shutdown that follows still ends the app once the message is closed.
        e.Handled = true;
        app.Shutdown();
      };
      // With explicit shutdown mode, closing StartupWindow or any other window does not end the
      // process; only a Shutdown call does.
      app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
      app.Run(new StartupWindow());
    }
  }

}
