/*
 * Offers each pending device command from LicenseClient.DeviceCommands to the local user and runs
 * only the jobs the user approves. Every state change is reported back through
 * LicenseClient.UpdateDeviceCommand with the command's lease token: accepted and then running
 * before the work, and succeeded or failed after it. A rejection is reported as rejected. The
 * handledDeviceCommands set filters out ids already dealt with. An id joins that set only after
 * its final state was acknowledged, so a command whose acknowledgement threw stays unmarked and is
 * processed again if it is still listed.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Forms = System.Windows.Forms;
using ElbeVioCore;

namespace GarsaTor
{
    public sealed partial class MainWindow : Window
    {
        private async Task ProcessDeviceCommandsAsync()
        {
            // The loop walks a copy, so changes to DeviceCommands during the awaits below do not
            // disturb it.
            foreach (var command in LicenseClient.DeviceCommands.ToList())
            {
                int id = 0;
                // A missing id falls back to "0" and fails the id < 1 test. Non-numeric ids and
                // already handled ids are skipped in the same way.
                if (!int.TryParse(Convert.ToString(command.ContainsKey("id") ? command["id"] : "0"), out id) || id < 1 || handledDeviceCommands.Contains(id)) continue;
                string leaseToken = Convert.ToString(command.ContainsKey("lease_token") ? command["lease_token"] : "");
                // Without a public_id, command 12 is shown as "JOB-12"; this value only appears in
                // the dialog, logs and toasts.
                string publicId = Convert.ToString(command.ContainsKey("public_id") ? command["public_id"] : ("JOB-" + id));
                // A command without job_type is treated as a full scan.
                string type = Convert.ToString(command.ContainsKey("job_type") ? command["job_type"] : "scan");
                // An unknown type shows its raw string in the dialog. If the user approves it, the
                // dispatch below throws and the command is reported as failed.
                string title = type == "scan" ? "полное сканирование" : type == "report" ? "создание диагностического отчёта" : type == "windows_update" ? "открытие Windows Update" : type == "driver_backup" ? "резервное копирование драйверов" : type == "cleanup" ? "предпросмотр безопасной очистки" : type;
                // The modal dialog blocks this loop until the user answers, and only Yes lets the
                // job run.
                var answer = MessageBox.Show("Из вашего личного кабинета запрошено действие: " + title + ".\n\n" + publicId + "\nНичего не будет выполнено без этого согласия. Разрешить?", "ElbeVio — запрос владельца компьютера", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (answer != MessageBoxResult.Yes)
                {
                    // If the rejection acknowledgement throws, the id is left out of
                    // handledDeviceCommands and is only logged.
                    try { await Task.Run(() => LicenseClient.UpdateDeviceCommand(id, "rejected", new Dictionary<string, object>(), leaseToken, true)); handledDeviceCommands.Add(id); }
                    catch (Exception ex) { UpdateLog.Write("command.cancel_ack_failed", publicId + " · " + ex.Message); }
                    continue;
                }
                try
                {
                    // If either of these two status updates throws, the catch block reports the
                    // command as failed without running it.
                    await Task.Run(() => LicenseClient.UpdateDeviceCommand(id, "accepted", new Dictionary<string, object>(), leaseToken, true));
                    await Task.Run(() => LicenseClient.UpdateDeviceCommand(id, "running", new Dictionary<string, object>(), leaseToken, true));
                    // ScanAsync returns without scanning when a scan is busy, a driver install is
                    // running or Game Boost is active. The command then still succeeds and carries
                    // whatever this.result already holds.
                    if (type == "scan") await ScanAsync(true);
                    // A report or backup that the plan refused or that failed is reported as failed.
                    else if (type == "report") { if (!await ExportReport()) throw new InvalidOperationException("Отчёт не создан."); }
                    else if (type == "windows_update") System.Diagnostics.Process.Start("ms-settings:windowsupdate");
                    else if (type == "driver_backup") { if (!await BackupDrivers()) throw new InvalidOperationException("Резервная копия не создана."); }
                    else if (type == "cleanup") Navigate("Обслуживание");
                    else throw new InvalidOperationException("Тип команды не поддерживается этой версией клиента.");
                    // The "s" pattern has no zone suffix, so "Z" is appended to mark the UtcNow
                    // value as UTC.
                    var result = new Dictionary<string, object> { { "status","succeeded" }, { "completed_locally_at", DateTime.UtcNow.ToString("s")+"Z" }, { "app_version", LicenseClient.AppVersion } };
                    if (type == "scan" && this.result != null)
                    {
                        // this.result is the stored scan result; the local result is the payload
                        // sent to the server.
                        result["drivers"] = this.result.DriverRecords.Count;
                        result["updates"] = DriverCandidates719.Updates(this.result).Count;
                        // For example, 10 findings of which 3 are automatic updates gives 7
                        // reference items.
                        result["reference_items"] = this.result.Findings.Count - DriverCandidates719.Updates(this.result).Count;
                        result["problem_devices"] = this.result.ProblemDevices;
                        // The health score is 0 when no advanced snapshot exists.
                        result["health_score"] = advanced == null ? 0 : advanced.HealthScore;
                    }
                    await Task.Run(() => LicenseClient.UpdateDeviceCommand(id, "succeeded", result, leaseToken, true));
                    // The id is marked handled only after the succeeded acknowledgement returned;
                    // a failure there falls into the catch below.
                    handledDeviceCommands.Add(id); Toast("Команда выполнена", publicId + " · " + title);
                }
                catch (Exception ex) { try { await Task.Run(() => LicenseClient.UpdateDeviceCommand(id, "failed", new Dictionary<string, object> { { "error", ex.Message }, { "error_type", ex.GetType().Name }, { "app_version", LicenseClient.AppVersion } }, leaseToken, true)); handledDeviceCommands.Add(id); } catch (Exception reportingError) { UpdateLog.Write("command.failure_ack_failed", publicId + " · " + reportingError.Message); } Toast("Команда не выполнена", publicId + " · " + ex.Message); }
            }
        }
    }
}
