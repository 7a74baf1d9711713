/*
 * Runs a full computer check and refreshes the window from it. A hardware health assessment runs
 * first. A device and driver scan and an advanced analysis then run in parallel on worker threads,
 * and catalog enrichment and context capture follow. The results go into history and journal
 * records and a saved and synced inventory. The outcomes are kept in the shared fields
 * honestHealth, result and advanced, which other members read, and scanBusy keeps two scans from
 * overlapping. Install_Click scans first when no result exists, then pre-selects findings and
 * hands them to InstallSelected.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using ElbeVioCore;

namespace GarsaTor
{
    public sealed partial class MainWindow
    {
        private async Task ScanAsync(bool userInitiated, bool afterInstall = false)
        {
            // The afterInstall flag lets the rescan that follows a driver install run while
            // driverInstallRunning is still set.
            if (scanBusy || (driverInstallRunning && !afterInstall)) return;
            // Game Boost blocks scans before scanBusy is set, so nothing needs undoing here.
            if (GameBoost713.Active) { statusText.Text = "Проверки приостановлены на время Game Boost"; return; }
            // The flag is set before the first await, so a second call arriving during the scan
            // returns at the guard above.
            scanBusy = true;
            if (userInitiated) { currentPage = "Драйверы"; pageTitle.Text = currentPage; UpdateNavStyles(); ShowDriverScan(true); }
            ScanProgress714 progress = null;
            // Only user-initiated scans get a progress window. Background scans leave progress
            // null, so every Step call is guarded.
            if (userInitiated) { progress = new ScanProgress714 { Owner = this }; progress.Show(); }
            // The returned code links the later completed or failed ActionUpdate to this action.
            string telemetryCode = ClientTelemetry.Action("system.scan", "Сканирование компьютера", "created", 0, "Сбор сведений", 45, new Dictionary<string,object>{{"user_initiated",userInitiated}});
            scanButton.IsEnabled = false;
            statusText.Text = "Анализ системы…"; statusDot.Background = B(Amber);
            // A thin indeterminate bar is added to the content area here and removed in finally on
            // every path.
            scanProgress = new ProgressBar { IsIndeterminate = true, Height = 3, Background = System.Windows.Media.Brushes.Transparent, Foreground = B(Cyan), VerticalAlignment = VerticalAlignment.Top };
            contentHost.Children.Add(scanProgress);
            try
            {
                if (progress != null) progress.Step(0, "Проверяем место, устройства, обновления и перезагрузку…");
                honestHealth = await Task.Run(() => HardwareHealthAssessor.Assess());
                if (progress != null) progress.Step(1, "Ищем устройства и доступные драйверы…");
                // The scan and the advanced analysis run concurrently. WhenAll rethrows if either
                // one faulted, so reading .Result afterwards does not block.
                Task<ScanResult> scanTask = Task.Run(() => SystemScanner.Scan());
                Task<AdvancedSnapshot> advancedTask = Task.Run(() => AdvancedAnalyzer.Analyze());
                await Task.WhenAll(scanTask, advancedTask);
                // result is assigned before the warranty lookup because that lookup reads its
                // manufacturer, model and serial number.
                result = scanTask.Result;
                await Task.Run(() => WarrantyHelper713.Apply(result.Manufacturer + " " + result.Model + " " + result.SerialNumber));
                advanced = advancedTask.Result;
                if (progress != null) progress.Step(2, "Определяем точные модели и параметры компонентов…");
                var hardwareIntelligence = await Task.Run(() => HardwareIntelligence719.Snapshot());
                if (progress != null) progress.Step(3, "Сверяем совместимость и проверенные источники…");
                if (scanStage != null) scanStage.Text = "Устройства определены. Сверяем каталог и официальные источники…";
                // Enrichment needs both the scan result and the advanced snapshot, so it waits for
                // both tasks.
                await Task.Run(() => CatalogService.Enrich(result, advanced));
                ComputerContext714.Capture(result, advanced, hardwareIntelligence);
                if (progress != null) progress.Step(4, "Сохраняем инвентаризацию…");
                // For example, 9 findings with 4 automatic updates logs hidden_reference=5.
                int automaticUpdates = DriverCandidates719.Updates(result).Count;
                HistoryStore.Add("scan", result.Manufacturer + " " + result.Model, "automatic_updates=" + automaticUpdates + "; hidden_reference=" + (result.Findings.Count - automaticUpdates) + "; errors=" + advanced.ErrorEvents);
                // The journal entry is "partial" whenever the Windows Update agent left a search
                // error, and that error text then replaces the explanatory note.
                Journal714.Record("drivers.search", string.IsNullOrWhiteSpace(WindowsUpdateAgent.LastSearchError) ? "completed" : "partial", "Поиск готовых драйверов: " + automaticUpdates + ". Установленных устройств: " + result.DriverRecords.Count + ". " + (string.IsNullOrWhiteSpace(WindowsUpdateAgent.LastSearchError) ? "Windows Update не сообщил об ошибке. Ноль предложений не подтверждает актуальность всех OEM-драйверов." : WindowsUpdateAgent.LastSearchError), new Dictionary<string,object>{{"ready_updates",automaticUpdates},{"installed_devices",result.DriverRecords.Count},{"hardware_ids",result.HardwareIds.Count},{"manufacturer",result.Manufacturer},{"model",result.Model},{"windows_update_error",WindowsUpdateAgent.LastSearchError},{"automatic_channels",new string[]{"windows_update_including_optional","verified_server_catalog"}},{"manual_channels",new string[]{"microsoft_update_catalog_web","oem_vendor_web"}},{"catalog_error",result.SourceErrors.ContainsKey("EnrichCatalog") ? result.SourceErrors["EnrichCatalog"] : ""}});
                if (scanStage != null) scanStage.Text = "Сохраняем инвентаризацию и результаты проверки…";
                // Runs off the UI thread and uses the result and advanced fields set above.
                await Task.Run(() => SaveInventorySnapshot());
                if (progress != null) progress.Step(5, "Сохраняем полный результат проверки…");
                Journal714.Record("system.scan.report", "completed", "Результат проверки компьютера", ComputerContext714.Health(honestHealth));
                // A failed health snapshot write is only logged and does not fail the scan.
                try { await Task.Run(() => ElbeVioCore.HealthSnapshotStore.Record(honestHealth, "Сканирование драйверов", advanced==null?null:advanced.ErrorMessages)); }
                catch (Exception ex) { UpdateLog.Write("health.sync", ex.Message); }
                // This work is not awaited, so its exceptions never reach this method and the scan
                // does not wait for it.
                _ = Task.Run(() => { ConsumableCatalog719.Local(result); DriverLifecycle719.Evaluate(result); });
                if (progress != null) progress.Step(6, "Подготавливаем рекомендации…");
                ClientTelemetry.ActionUpdate(telemetryCode, "system.scan", "Сканирование компьютера", "completed", 100, "Готово", 0, new Dictionary<string,object>{{"drivers",result.DriverRecords.Count},{"updates",automaticUpdates},{"reference_items",result.Findings.Count-automaticUpdates},{"problem_devices",result.ProblemDevices},{"health_score",advanced.HealthScore}}, "");
                statusText.Text = "Проверено " + result.Completed.ToString("HH:mm");
                // The dot turns amber if there is at least one automatic update or problem device,
                // and green otherwise.
                statusDot.Background = B(automaticUpdates > 0 || result.ProblemDevices > 0 ? Amber : Green);
                if (progress != null) progress.Step(7, "Проверка завершена");
                // The flag is cleared before the page is rebuilt; finally clears it again on every
                // path.
                scanBusy = false;
                Navigate(currentPage);
                if (userInitiated) Toast("Сканирование завершено", "Автоматических обновлений: " + automaticUpdates + ". Проблемных устройств: " + result.ProblemDevices + ".");
            }
            catch (Exception ex) {
                // A failed scan is still reported at 100 percent, with the exception message and
                // no data.
                ClientTelemetry.ActionUpdate(telemetryCode, "system.scan", "Сканирование компьютера", "failed", 100, "Ошибка", 0, null, ex.Message);
                // Only a user-initiated scan had switched the view to the scan display, so only
                // that case switches it back.
                statusText.Text = "Ошибка проверки"; statusDot.Background = B(Red); if (userInitiated) ShowDriverScan(false); Toast("Не удалось завершить проверку", ex.Message);
            }
            finally { if (progress != null) progress.Finish(); scanBusy = false; scanButton.IsEnabled = true; contentHost.Children.Remove(scanProgress); }
        }

        /// <summary>
        /// Runs on a worker thread: keeps the local driver snapshot for "what changed" and sends the
        /// inventory, which also gives the findings their DRV-IDs.
        /// </summary>
        private void SaveInventorySnapshot()
        {
            // This must run after ScanAsync has assigned result and advanced, because both are
            // read here.
            DriverSnapshot7140.Capture(result.DriverRecords);
            CloudSync.SyncInventory(result, advanced);
        }

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            // If that scan is skipped or fails, result can still be null and findingChecks may be
            // empty, which the check below handles.
            if (result == null) { await ScanAsync(true, false); }
            // Every finding is pre-selected except winget_package ones, and this overrides any
            // earlier manual selection.
            foreach (var item in findingChecks) item.Item1.IsChecked = item.Item2.AutomationMode != "winget_package";
            // With no findings the install is not started and a toast explains why.
            if (findingChecks.Count == 0) { Toast("Официальных обновлений не найдено", "Windows Update и OEM-канал не вернули применимых драйверов для этого компьютера."); return; }
            InstallSelected(sender, e);
        }
    }
}
