/*
 * These partial MainWindow methods run user-started maintenance tasks: fetching a driver package,
 * making a Windows restore point, backing up drivers and building a full system report. The
 * restore point and backup hand their privileged work to ElevateSelfWait with a command-line
 * switch, run it on a worker thread, and then record the outcome in Log, HistoryStore,
 * ClientTelemetry and a toast under one action id. ExportReport reads the scan state held in the
 * result and advanced fields and builds a text report. It posts the same data to the /reports
 * endpoint, puts the returned REPORT-ID at the top of the text, writes the file and opens it in
 * Notepad. DownloadVerifiedPackageAsync hands back a file path only after VerifyDownload has
 * returned without throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;

namespace GarsaTor
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Rejects relative or non-HTTPS URLs and any extension other than .exe, .msi or .cab
        /// before touching the network. The file name joins operationId and index, so operationId
        /// "abc" with index 2 and an .msi URL gives "abc-2.msi", keeping several findings from one
        /// operation apart.
        /// </summary>
        private async Task<string> DownloadVerifiedPackageAsync(Finding finding, string operationId, int index)
        {
            Uri uri;
            if (!Uri.TryCreate(finding.SourceUrl, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("OEM-пакет должен загружаться по HTTPS.");

            // The extension is taken from the URL path, which leaves out the query, so
            // ".../Setup.MSI?x=1" lowercases to ".msi" and passes.
            string extension = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
            if (extension != ".exe" && extension != ".msi" && extension != ".cab")
                throw new InvalidOperationException("Для автоустановки разрешены подписанные EXE, MSI и CAB/INF.");

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor", "Packages");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, operationId + "-" + index + extension);

            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = "ElbeVio/" + LicenseClient.AppVersion;
                // Network or file errors from the download propagate to the caller unchanged.
                await client.DownloadFileTaskAsync(uri, file);
            }

            // The check runs off the UI thread against the hash and signer data carried by the
            // finding. If it throws, the exception propagates and the path is not returned.
            await Task.Run(() => VerifiedDriverPackageInstaller.VerifyDownload(file, finding.PackageSha256, finding.SignerSubject, finding.SignerThumbprint));
            return file;
        }

        /// <summary>
        /// The telemetry action is created before the try, so success and failure both update the
        /// same actionId. Being async void, it reports errors through the catch and a toast rather
        /// than to a caller.
        /// </summary>
        private async void CreateRestorePoint()
        {
            string actionId = ClientTelemetry.Action("protection.restore_point", "Точка восстановления Windows", "created", 0, "Ожидание разрешения Windows", 90, new Dictionary<string, object>());
            try
            {
                // Runs off the UI thread. Any exception from the elevated run lands in the catch
                // and is recorded as "failed" with its message.
                await Task.Run(() => ElevateSelfWait("--restore"));
                Log("Создана точка восстановления " + actionId);
                HistoryStore.Add("restore_point", actionId, "completed");
                ClientTelemetry.ActionUpdate(actionId, "protection.restore_point", "Точка восстановления Windows", "completed", 100, "Готово", 0, null, "");
                Toast("Точка восстановления создана", actionId + " сохранён в админке.");
            }
            catch (Exception ex)
            {
                ClientTelemetry.ActionUpdate(actionId, "protection.restore_point", "Точка восстановления Windows", "failed", 100, "Ошибка", 0, null, ex.Message);
                Toast("Точка не создана", ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when the elevated export completes. It returns false when the plan
        /// check or the export throws.
        /// </summary>
        private async Task<bool> BackupDrivers()
        {
            try
            {
                // The plan check comes before the folder name and the telemetry action are made,
                // so a refused feature leaves no action record.
                await Task.Run(() => GameBoost713.RequireFeature("backup"));
            }
            catch (Exception ex)
            {
                Toast("Функция тарифа", ex.Message);
                return false;
            }

            // The folder name has minute resolution, so two backups started within the same minute
            // share one folder.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GarsaTor", "DriverBackup-" + DateTime.Now.ToString("yyyyMMdd-HHmm"));
            string actionId = ClientTelemetry.Action("protection.driver_backup", "Резервная копия драйверов", "created", 0, "Экспорт драйверов Windows", 180,
                new Dictionary<string, object> { { "path", dir } });
            try
            {
                // The directory is quoted so that a Documents path containing spaces reaches the
                // elevated process as a single argument.
                await Task.Run(() => ElevateSelfWait("--backup \"" + dir + "\""));
                Log("Резервная копия " + actionId + " в " + dir);
                HistoryStore.Add("driver_backup", actionId + " · " + dir, "completed");
                ClientTelemetry.ActionUpdate(actionId, "protection.driver_backup", "Резервная копия драйверов", "completed", 100, "Готово", 0,
                    new Dictionary<string, object> { { "path", dir } }, "");
                Toast("Копия драйверов создана", actionId + " · " + dir);
                return true;
            }
            catch (Exception ex)
            {
                ClientTelemetry.ActionUpdate(actionId, "protection.driver_backup", "Резервная копия драйверов", "failed", 100, "Ошибка", 0, null, ex.Message);
                Toast("Копия не создана", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// False when no report was made: the plan gate and the missing-scan check return early
        /// before the progress window or cloud operation are created, and a failed upload stops it.
        /// </summary>
        private async Task<bool> ExportReport()
        {
            try
            {
                await Task.Run(() => GameBoost713.RequireFeature("reports"));
            }
            catch (Exception ex)
            {
                Toast("Функция тарифа", ex.Message);
                return false;
            }

            // result holds the finished scan. Without it there is nothing to report, and no
            // progress window is opened.
            if (result == null)
            {
                Toast("Сканирование не завершено", "Сначала дождитесь результатов анализа.");
                return false;
            }

            var progress = new OperationProgressWindow("Создание полного отчёта");
            progress.Owner = this;
            progress.Show();
            string actionId = progress.OperationId;
            // Stages 0, 2 and 4 are set at 10, 62 and 91 percent as the report moves from
            // collecting to uploading to writing.
            progress.SetStage(0, "Собираем данные", "Оборудование, драйверы, ошибки и показатели системы", 10);
            CloudSync.Operation(actionId, "report.create", "created", null);

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GarsaTor");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "System-Report-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt");

            var text = new StringBuilder();
            text.AppendLine("ELBEVIO — SYSTEM REPORT");
            text.AppendLine(new string('=', 42));
            text.AppendLine("Создан: " + DateTime.Now);
            text.AppendLine("Компьютер: " + result.Manufacturer + " " + result.Model);
            text.AppendLine("Система: " + result.Windows);
            text.AppendLine("BIOS: " + result.Bios);
            text.AppendLine("Процессор: " + result.Processor);
            text.AppendLine("Графика: " + result.Graphics);
            text.AppendLine("Память: " + result.Memory);
            text.AppendLine("Накопители: " + result.Storage);
            text.AppendLine("Батарея: " + result.Battery);
            text.AppendLine("Время работы: " + result.Uptime);
            if (advanced != null)
            {
                text.AppendLine("Оценка состояния: " + advanced.HealthText);
                text.AppendLine("Ошибки Windows за 3 дня: " + advanced.ErrorEvents);
                text.AppendLine("Состояние дисков: " + advanced.DiskHealth);
                text.AppendLine("Минимум свободного места: " + advanced.DiskFreePercent + "%");
                // A temperature of zero or below is printed as "no data". Otherwise it is rounded
                // to one decimal, so 47.36 becomes "47.4 C".
                text.AppendLine("Температура: " + (advanced.CpuTemperature > 0 ? Math.Round(advanced.CpuTemperature, 1) + " C" : "нет данных"));
                text.AppendLine("Антивирус: " + advanced.DefenderState);
                text.AppendLine("Задержка API: " + advanced.NetworkLatencyMs + " мс");
            }

            text.AppendLine();
            // Findings that pass Confirmed are grouped by Identity. The header counts groups and
            // each group prints only its first finding, so three confirmed findings where two
            // share an identity show as 2 lines.
            var packages = result.Findings.Where(DriverPermits713.Confirmed).GroupBy(DriverPermits713.Identity);
            text.AppendLine("ГОТОВЫЕ ПАКЕТЫ (" + packages.Count() + ")");
            foreach (var finding in packages.Select(x => x.First()))
                text.AppendLine("- " + finding.Title + " | " + finding.Version + " | " + finding.Source);

            text.AppendLine();
            text.AppendLine("ПРОБЛЕМЫ УСТРОЙСТВ (" + result.Problems.Count + ")");
            foreach (var problem in result.Problems)
                text.AppendLine("- " + problem);

            text.AppendLine();
            text.AppendLine("КЛЮЧЕВЫЕ ДРАЙВЕРЫ");
            foreach (var driver in result.Drivers)
                text.AppendLine("- " + driver);

            // Without the complete_diagnostics feature this is an empty dictionary, which
            // serializes as {} in the text and is still sent to the server.
            Dictionary<string, object> technical = LicenseClient.FeatureAvailable("complete_diagnostics") ? TechnicalReport710.Collect() : new Dictionary<string, object>();
            text.AppendLine();
            text.AppendLine("ТЕХНИЧЕСКИЙ БЛОК 7.11");
            var serializer = new JavaScriptSerializer();
            // Serialize throws when its output exceeds MaxJsonLength, so the limit is raised to
            // 8388608 characters for large technical blocks.
            serializer.MaxJsonLength = 8388608;
            text.AppendLine(serializer.Serialize(technical));

            progress.SetStage(2, "Сохраняем в Operations Center", "Отчёт получит постоянный REPORT-ID и будет доступен в админке.", 62);
            string reportId = "";
            try
            {
                // The upload comes before the file write because the REPORT-ID for the header only
                // exists after this call. Missing advanced data is sent as a null health_score, 0
                // error_events and "unknown" disk_health.
                Dictionary<string, object> response = await Task.Run(() => LicenseClient.ApiPost("/reports", new Dictionary<string, object>
                {
                    { "device_hash", LicenseClient.DeviceHash() },
                    { "consent_version", "7.11-user-report" },
                    { "report", new Dictionary<string, object>
                        {
                            { "action_id", actionId },
                            { "device_name", Environment.MachineName },
                            { "manufacturer", result.Manufacturer },
                            { "model", result.Model },
                            { "windows", result.Windows },
                            { "bios", result.Bios },
                            { "processor", result.Processor },
                            { "graphics", result.Graphics },
                            { "memory", result.Memory },
                            { "storage", result.Storage },
                            { "health_score", advanced != null ? (int?)advanced.HealthScore : null },
                            { "error_events", advanced == null ? 0 : advanced.ErrorEvents },
                            { "disk_health", advanced == null ? "unknown" : advanced.DiskHealth },
                            { "drivers", result.DriverRecords.Select(x => x.ToDictionary()).ToArray() },
                            { "problems", result.Problems.ToArray() },
                            { "recommendations", advanced == null ? new string[0] : advanced.Recommendations.ToArray() },
                            { "technical_710", technical }
                        }
                    }
                }));
                // A response without report_id leaves reportId empty, and the export still
                // continues with it.
                reportId = Convert.ToString(response.ContainsKey("report_id") ? response["report_id"] : "");
            }
            catch (Exception ex)
            {
                // On upload failure no local file is written, and the telemetry update carries the
                // exception message.
                progress.Complete(false, ex.Message);
                ClientTelemetry.ActionUpdate(actionId, "report.create", "Полный отчёт", "failed", 100, "Ошибка", 0, null, ex.Message);
                return false;
            }

            // Inserting at index 0 places the ID header above the title line that was added first.
            text.Insert(0, "REPORT-ID: " + reportId + Environment.NewLine + "ACTION-ID: " + actionId + Environment.NewLine + new string('=', 42) + Environment.NewLine);
            progress.SetStage(4, "Записываем локальную копию", path, 91);
            try
            {
                // Encoding.UTF8 writes a byte order mark, which lets editors detect the encoding
                // of the Cyrillic text.
                File.WriteAllText(path, text.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // The report is already on the server; only the local copy failed.
                progress.Complete(false, "REPORT-ID: " + reportId + "\n" + ex.Message);
                CloudSync.Operation(actionId, "report.create", "failed", new Dictionary<string, object> { { "report_id", reportId }, { "error", ex.Message } });
                return false;
            }
            Log("Экспортирован отчёт: " + path);
            HistoryStore.Add("support_report", reportId + " · " + actionId + " · " + path, "created");
            // Completion is reported only after the file write succeeds, carrying both the report
            // id and the local path.
            CloudSync.Operation(actionId, "report.create", "completed", new Dictionary<string, object>
            {
                { "report_id", reportId },
                { "path", path }
            });
            progress.Complete(true, "REPORT-ID: " + reportId + "\nACTION-ID: " + actionId + "\n\nОтчёт сохранён в приложении, текстовом файле и админке.");
            try
            {
                // Clipboard errors are swallowed, so a busy clipboard does not turn a finished
                // report into a failure.
                Clipboard.SetText(reportId);
            }
            catch
            {
            }
            Toast("Отчёт готов · " + reportId, "ID скопирован. Файл открыт в Блокноте и сохранён в истории ElbeVio.");
            // Opens the saved file for the user before the method reports success.
            Process.Start("notepad.exe", path);
            return true;
        }
    }
}
