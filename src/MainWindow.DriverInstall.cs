/*
 * Runs the driver-install flow for the main window. It takes the queued or ticked findings,
 * removes duplicates, and then checks policy, the server quota, the user's confirmation and the
 * license before touching the system. Channels then run in a fixed order: Windows Update, OEM
 * agent, verified package, then WinGet. Each item is handed to OperationRunner with a request and
 * a result file, and most channels read device state again before calling an item installed.
 * auto_resolve references are first mapped to a Windows Update or OEM-agent finding and report
 * through it. Every state change goes to CloudSync under the progress window's single operation
 * id, and the success, alreadyCurrent and failure tallies decide the final status, the report, the
 * rollback offer and the reboot prompt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace GarsaTor
{
    public sealed partial class MainWindow
    {
        // Every install button ends here: a given selection is queued for InstallDriversAsync, and
        // null leaves it to the ticked rows. Callers set driverInstallRunning first.
        Task InstallSelectedCore(object sender, RoutedEventArgs e, List<Finding> selected = null) { pendingDriverInstall = selected; return InstallDriversAsync(); }

        // The driver pipeline is sequential and has one explicit completion state.
        async Task InstallDriversAsync()
        {
            // The queued selection is read and cleared at once, so a later call with no selection
            // falls back to the ticked rows instead of reusing this one.
            var requested = pendingDriverInstall;
            pendingDriverInstall = null;
            // IsChecked is a nullable bool, so only rows explicitly set to true count. Distinct
            // drops a finding that is bound to more than one checkbox.
            var selected = requested ?? findingChecks.Where(p => p.Item1.IsChecked == true).Select(p => p.Item2).Distinct().ToList();
            // An empty selection returns before anything is journaled, enriched or sent to the
            // server.
            if (selected.Count == 0) { DriverNotice("Ничего не выбрано", "Отметьте хотя бы одно обновление или нажмите «Установить всё официальное». "); return; }
            if (GameBoost713.Active) { DriverNotice("Идёт игровой сеанс", "Выключите Game Boost перед установкой драйверов."); return; }
            // A single catalog-search or SupportAssist-style item rejects the whole selection, not
            // just that item.
            if (selected.Any(f => f.AutomationMode == "oem_catalog_search" || f.AutomationMode == "oem_support_assist")) { DriverNotice("Выберите готовые пакеты", "Поиск по устройствам и массовые OEM-утилиты не являются отдельными подтверждёнными обновлениями. Выполните проверку Windows Update и выберите готовые пакеты."); return; }
            // Keeps the first finding per DriverPermits713.Identity, so two findings for the same
            // target are installed and counted once. Items without an update id or package hash
            // (WinGet, OEM agent) have no identity and are all kept.
            selected = selected.Select((f, i) => new { f, key = string.IsNullOrWhiteSpace(f.AutomationMode == "windows_update" ? f.UpdateIdentity : f.PackageSha256) ? "#" + i : DriverPermits713.Identity(f) }).GroupBy(x => x.key).Select(g => g.First().f).ToList();
            // The journal entry records the deduplicated list, which is the set the rest of the
            // method works on.
            Journal714.Record("drivers.selection", "started", "Проверка выбранных драйверов", new System.Collections.Generic.Dictionary<string, object> { ["drivers"] = selected.Select(f => new { f.PublicId, f.UpdateIdentity, f.ItemKey, f.Version, f.AutomationMode }).ToArray() });
            // Enrichment runs off the UI thread and is skipped when no scan result exists.
            if (result != null) await Task.Run(() => DriverInventoryNative719.Enrich(result));
            // Validate yields zero or more messages per finding. Any message at all stops the
            // whole operation, before quota is spent.
            var blockedByPolicy = selected.SelectMany(DriverSafetyPolicy.Validate).ToList();
            if (blockedByPolicy.Count > 0) { Journal714.Record("drivers.validation", "denied", string.Join("; ", blockedByPolicy)); MessageBox.Show("Установка остановлена политикой совместимости:\n\n" + string.Join("\n", blockedByPolicy), "ElbeVio — проверка совместимости", MessageBoxButton.OK, MessageBoxImage.Exclamation); return; }

            // Each finding lands in at most one list by its AutomationMode. Modes not listed here
            // are not installed by this method.
            var pendingUpdates = selected.Where(f => f.AutomationMode == "windows_update").ToList();
            var oemUpdates = selected.Where(f => f.AutomationMode == "oem_agent").ToList();
            var verifiedPackages = selected.Where(f => f.AutomationMode == "verified_package").ToList();
            var wingetPackages = selected.Where(f => f.AutomationMode == "winget_package").ToList();
            var dynamicPackages = selected.Where(f => f.AutomationMode == "auto_resolve").ToList();
            var manualPackages = selected.Where(f => f.AutomationMode == "manual").ToList();
            // WinGet and manual items do not count against the quota. For example, 2 Windows
            // Update, 1 OEM, 0 verified, 3 auto_resolve and 4 WinGet items need 6.
            int quotaNeeded = pendingUpdates.Count + oemUpdates.Count + verifiedPackages.Count + dynamicPackages.Count;
            if (quotaNeeded > 0)
            {
                Dictionary<string, object> quota;
                try
                {
                    // The quota call runs on a worker thread. Any exception it throws lands in the
                    // catch below and nothing starts.
                    quota = await Task.Run(() => LicenseClient.CheckDriverQuota(quotaNeeded));
                    // A reply without an "allowed" key, or with a value Bool cannot read, is
                    // treated as a refusal.
                    bool allowed = quota.ContainsKey("allowed") && LicenseClient.Bool(quota["allowed"], false);
                    // Missing fields fall back to defaults: remaining shows "0", and an empty
                    // resets_at shows as "уточняется". The server message is prepended only when
                    // present.
                    if (!allowed) { Journal714.Record("drivers.quota", "denied", Convert.ToString(quota.ContainsKey("message") ? quota["message"] : "Лимит исчерпан"), quota); string remaining = Convert.ToString(quota.ContainsKey("remaining") ? quota["remaining"] : "0"); string resetsAt = Convert.ToString(quota.ContainsKey("resets_at") ? quota["resets_at"] : ""); MessageBox.Show((quota.ContainsKey("message") ? Convert.ToString(quota["message"]) + "\n\n" : "") + "Для операции нужно до " + quotaNeeded + " установок, а сервер разрешает ещё " + remaining + ". Новый месячный период: " + (string.IsNullOrWhiteSpace(resetsAt) ? "уточняется" : resetsAt) + ".\n\nИзмените выбор или соберите другой тариф.", "ElbeVio — лимит тарифа", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                }
                catch (Exception exception) { MessageBox.Show("Сервер не подтвердил лимит тарифа: " + exception.Message + "\n\nУстановка не начата.", "ElbeVio — проверка тарифа", MessageBoxButton.OK, MessageBoxImage.Exclamation); return; }
            }
            // The remaining figure is a local estimate clamped at zero. For example, 5 remaining
            // and 6 needed shows 0. A DriverInstallLimit of zero or less is shown as unlimited.
            string message = "Для этого ПК: Windows Update — " + pendingUpdates.Count + ", OEM-агенты — " + oemUpdates.Count + ", подписанные пакеты — " + verifiedPackages.Count + ", официальные приложения — " + wingetPackages.Count + ", динамический поиск — " + dynamicPackages.Count + "." + (LicenseClient.DriverInstallLimit > 0 ? "\nЛимит тарифа после операции: примерно " + Math.Max(0, LicenseClient.DriverInstallsRemaining - quotaNeeded) + ". Период обновляется ежемесячно." : "\nТариф: установки без лимита.");
            // Anything other than Yes, including closing the dialog, cancels the operation with
            // nothing reserved.
            if (MessageBox.Show(message + "\n\nPulse Care проверит совместимость, подпись и хеш, создаст точку восстановления и запишет точный результат каждого элемента. Продолжить?", "ElbeVio — установка выбранных драйверов", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // License and lease are checked again after the dialog, right before work starts,
            // since the user may have waited at the prompt.
            if (!LicenseClient.Active || !UpdateTrust.LeaseValid) { DriverNotice("Нужно подтвердить лицензию", "Повторите проверку аккаунта перед установкой."); return; }

            // An exception escaping this block, including the restore-point throw below, ends in
            // the outer catch. The finally then releases the permits that were never used.
            try
            {
                var beforeDrivers = result == null ? new object[0] : result.DriverRecords.Select(driver => (object)driver).ToArray();
                // rebootRequired only ever goes from false to true across all channels.
                bool rebootRequired = false;
                var failures = new List<string>();
                // success counts confirmed installs and alreadyCurrent counts items reported as
                // current. Failures are kept as "Title: reason" lines for the final summary.
                int success = 0, alreadyCurrent = 0;
                // The progress window's OperationId is the single id that ties every CloudSync,
                // journal and file name in this run together.
                var progress = new OperationProgressWindow("Pulse AutoRoute — установка драйверов") { Owner = this };
                // currentInstall is set before the first await so the outer catch can close
                // this window on any failure; finally clears it.
                currentInstall = progress; progress.Show(); string operationId = progress.OperationId;
                // Preparation failure returns before anything is announced to CloudSync or
                // installed, so no operation record is created. Only the counted channels can
                // need a restore point; the server permits cover the channels whose start
                // DriverPermits713.Transition reports.
                try { await Task.Run(() => { if (quotaNeeded > 0) SystemRepair.SystemRestoreHelper.PrepareForRepairOrThrow(); DriverPermits713.Reserve(operationId, pendingUpdates.Concat(verifiedPackages)); }); }
                catch (Exception exception) { Journal714.Record("drivers.reserve", "failed", exception.Message, new Dictionary<string, object> { ["operation_id"] = operationId }); progress.Complete(false, exception.Message); return; }
                // Stage numbers and percentages are only progress display. Stage 2 is reused by
                // every channel, with a different percentage each time.
                progress.SetStage(0, "Совместимость подтверждена", "Выбранные Update ID и подписанные пакеты связаны с этим компьютером.", 8);
                // The "created" record goes out only after preparation succeeded. The final record
                // below uses the same operation id.
                CloudSync.Operation(operationId, "drivers.auto_install", "created", new System.Collections.Generic.Dictionary<string, object> { ["driver_ids"] = selected.Select(f => f.PublicId).ToArray(), ["windows_update"] = pendingUpdates.Count, ["oem_agents"] = oemUpdates.Count, ["verified_packages"] = verifiedPackages.Count, ["winget_packages"] = wingetPackages.Count, ["auto_resolve"] = dynamicPackages.Count });
                // Every selected item gets a "selected" state, manual and WinGet ones included,
                // before any channel runs.
                foreach (var finding in selected) CloudSync.DriverResult(finding, operationId, "selected", finding.AutomationMode);
                // referenceMatches maps an auto_resolve reference to its Windows Update finding,
                // and referencePackages maps one to an OEM-agent finding. confirmedUpdates holds
                // the Windows Update findings whose new version was verified. dynamicUnresolved
                // holds references with no match.
                var referenceMatches = new Dictionary<Finding, Finding>(); var confirmedUpdates = new HashSet<Finding>(); var referencePackages = new Dictionary<Finding, Finding>(); var dynamicUnresolved = new List<Finding>();
                if (dynamicPackages.Count > 0)
                {
                    // Windows Update is searched only when auto-resolve items exist, since the
                    // query is comparatively expensive. DriverAutoResolve720 adds to result.Findings
                    // a Windows Update finding for each reference whose Hardware ID matches a device
                    // that needs the newer version; Prepare gives the new findings their DRV-IDs.
                    if (result != null) await Task.Run(() => { DriverAutoResolve720.Resolve(result); DriverIdentity.Prepare(result); });
                    foreach (var reference in dynamicPackages)
                    {
                        // A Windows Update finding for the same Hardware ID, already in the scan
                        // result or just added by the search.
                        var matched = result == null || string.IsNullOrWhiteSpace(reference.HardwareId) ? null : result.Findings.FirstOrDefault(f => (f.AutomationMode == "windows_update" || f.AutomationMode == "windows_update_dynamic") && string.Equals(f.HardwareId, reference.HardwareId, StringComparison.OrdinalIgnoreCase));
                        // The matched finding joins pendingUpdates so the Windows Update loop
                        // installs it. The Contains check stops a finding that was also selected
                        // directly from being installed twice.
                        if (matched != null) { if (!pendingUpdates.Contains(matched)) pendingUpdates.Add(matched); referenceMatches[reference] = matched; continue; }
                        // Fallback: any OEM-agent finding with a download URL and a 64-character
                        // SHA-256. It is not tied to this reference's device, which is why its
                        // outcome is never reported as this device's install below.
                        var exactPackage = result == null ? null : result.Findings.FirstOrDefault(finding => finding.AutomationMode == "oem_agent" && finding.SourceUrl.Length > 0 && finding.PackageSha256.Length == 64);
                        // Several references can map to the same OEM finding. It is still run only
                        // once, thanks to the Contains check.
                        if (exactPackage != null) { if (!oemUpdates.Contains(exactPackage)) oemUpdates.Add(exactPackage); referencePackages[reference] = exactPackage; }
                        else dynamicUnresolved.Add(reference);
                    }
                    // This runs after the matching loop, so anything it adds to result is not
                    // considered as a match for the references above.
                    if (result != null) await Task.Run(() => OfficialDriverCatalog.AddIfMissing(result));
                    // Permits for the Windows Update findings that references resolved to and
                    // that were not selected themselves.
                    var resolvedUpdates = referenceMatches.Values.Where(f => !selected.Contains(f)).Distinct().ToList();
                    // These permits are reserved under the same operation id as the first
                    // reservation, so ReleaseUnstarted in finally covers them too.
                    if (resolvedUpdates.Count > 0) await Task.Run(() => DriverPermits713.Reserve(operationId, resolvedUpdates));
                }
                // Unresolved references are reported as skipped, not failed, so they do not add to
                // failures or change the final status.
                foreach (var reference in dynamicUnresolved) CloudSync.DriverResult(reference, operationId, "skipped", "auto_resolve", "no_compatible_package", "Совместимый пакет в проверенных каналах не найден. Актуальность драйвера не подтверждена.", new System.Collections.Generic.Dictionary<string, object> { ["hardware_id"] = reference.HardwareId, ["checked_channels"] = new[] { "windows_update", "oem_agent" } });

                // Distinct collapses a finding that appears in more than one channel list. WinGet
                // items and the references themselves are not managed changes and never trigger a
                // restore point.
                var managedChanges = pendingUpdates.Concat(oemUpdates).Concat(verifiedPackages).Distinct().ToList();
                // An operation made up only of WinGet items, or of references that all went
                // unresolved, skips the restore point.
                if (managedChanges.Count > 0)
                {
                    // One restore point is created for the whole operation, before the first
                    // managed change is made.
                    try { progress.SetStage(1, "Создаём точку восстановления", "Защита Windows перед изменениями.", 20); await Task.Run(() => SystemRepair.SystemRestoreHelper.CreatePointOrThrow("ElbeVio before driver changes")); }
                    catch (Exception exception)
                    {
                        // The failure is written to UpdateLog and the window is completed as
                        // failed before the items are reported.
                        UpdateLog.Write("drivers.restore_point_required", exception.ToString()); progress.Complete(false, "Windows не создала точку восстановления. Установка драйверов остановлена до исправления защиты системы.\n\n" + exception.Message);
                        // Each managed item is marked failed with rollback_available false, since
                        // no restore point exists to roll back to.
                        foreach (var rejected in managedChanges) CloudSync.DriverResult(rejected, operationId, "failed", rejected.AutomationMode, "restore_point_required", exception.Message, new Dictionary<string, object> { ["rollback_available"] = false });
                        // The throw skips every install loop. The outer catch then shows the
                        // notice, and finally releases the permits.
                        throw new InvalidOperationException("Точка восстановления обязательна для изменения драйверов. " + exception.Message);
                    }
                }

                // CreateDirectory does nothing if the folder already exists. The ordinal keeps
                // request file names distinct within one operation.
                string resultFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor"); Directory.CreateDirectory(resultFolder); int ordinal = 0;
                foreach (var current in pendingUpdates)
                {
                    ordinal++;
                    // The counter shows the position within the Windows Update list, which can
                    // include findings added through auto_resolve.
                    progress.SetStage(2, "Устанавливаем и проверяем устройство", current.Title + " · " + ordinal + " / " + pendingUpdates.Count, 38);
                    // The device IDs are taken before install, so the after-check compares the
                    // same devices the update was meant for.
                    var relevantIdsBefore = DriverCandidates719.Match(current, result).Devices.Select(d => d.DeviceId).ToArray();
                    Dictionary<string, DriverRecord> before;
                    try
                    {
                        // The snapshot is read before the request file exists, so it reflects the
                        // state before any change is made.
                        before = await Task.Run(() => DriverPostInstall719.Read());
                        CloudSync.DriverResult(current, operationId, "installing", "windows_update");
                        // The worker is given this path and writes its answer to the same path
                        // plus ".result".
                        string request = Path.Combine(resultFolder, "install-" + operationId + "-" + ordinal + ".txt");
                        // The request holds exactly one UpdateIdentity, one update per worker run.
                        File.WriteAllLines(request, new[] { current.UpdateIdentity }, System.Text.Encoding.UTF8);
                        // A nonzero exit throws into this item's catch. The item is recorded as
                        // failed and the loop moves on to the next update.
                        await Task.Run(() => { if (OperationRunner.Run(OperationRegistry.Find("install_windows_update"), request, operationId) != 0) throw new InvalidOperationException("Windows Update не завершил выбранную операцию."); });
                        string outputFile = request + ".result";
                        if (!File.Exists(outputFile)) throw new InvalidOperationException("Windows Update не создал файл результата.");
                        var output = File.ReadAllLines(outputFile, System.Text.Encoding.UTF8);
                        // The result file is deleted once read, so only the parsed lines carry
                        // forward.
                        File.Delete(outputFile);
                        // The first line is a '|'-separated header. For example, "0|1" gives
                        // parameters ["0","1"] and sets commandReboot, while a bare "0" leaves it
                        // false.
                        var commandParameters = output.Length > 0 ? output[0].Split('|') : new string[0];
                        bool commandReboot = commandParameters.Length > 1 && commandParameters[1] == "1";
                        rebootRequired = rebootRequired || commandReboot;
                        // Outcome lines follow the header. Only the one whose UpdateId matches
                        // this finding exactly, case included, is used.
                        var outcomes = ParseWindowsOutcomes(output.Skip(1));
                        var outcome = outcomes.FirstOrDefault(item => string.Equals(item.UpdateId, current.UpdateIdentity, StringComparison.Ordinal));
                        // A missing outcome and an unsuccessful one both fail the item. The second
                        // is given a message from WindowsUpdateAgent.Explain.
                        if (outcome == null || !outcome.Succeeded) throw new InvalidOperationException(outcome == null ? "Windows не вернула результат выбранного UpdateIdentity." : WindowsUpdateAgent.Explain(outcome.HResult, outcome.ResultCode));
                        // WaitForChange is given the original device IDs, the snapshot and the
                        // expected version, and its reading feeds both the report and the
                        // confirmation.
                        var after = await Task.Run(() => DriverPostInstall719.WaitForChange(relevantIdsBefore, before, current.Version));
                        var diagnostic = DriverPostInstall719.Report(relevantIdsBefore, before, after, commandReboot); diagnostic["update_identity"] = current.UpdateIdentity; diagnostic["hresult"] = outcome.HResult;
                        // An installer success is not enough: if the device reading does not
                        // confirm the version, the item is counted as a failure with
                        // verification_pending.
                        if (!DriverPostInstall719.Confirmed(relevantIdsBefore, before, after, current.Version))
                        {
                            var pendingMessage = "Установщик завершился, но новая версия и исправное состояние выбранного устройства пока не подтверждены." + (commandReboot ? " Нужна перезагрузка и повторная проверка." : "");
                            failures.Add(current.Title + ": " + pendingMessage); CloudSync.DriverResult(current, operationId, "failed", "windows_update", "verification_pending", pendingMessage, diagnostic); continue;
                        }
                        // This is the only path that adds to confirmedUpdates, so a reference
                        // pointing at an unconfirmed update is reported as failed below.
                        DriverResolutionCache.Mark(current, "installed_windows_update"); CloudSync.DriverResult(current, operationId, "installed", "windows_update", "2", "Новая версия подтверждена повторным чтением устройства", diagnostic); confirmedUpdates.Add(current); success++;
                    }
                    catch (Exception exception)
                    {
                        // A failure here, including an exception from the before-read, marks only
                        // this update. Later updates still run.
                        failures.Add(current.Title + ": " + exception.Message);
                        CloudSync.DriverResult(current, operationId, "failed", "windows_update", "install_failed", exception.Message, new Dictionary<string, object> { ["update_identity"] = current.UpdateIdentity });
                    }
                }

                // A reference resolved to a Windows Update finding ends with that finding's
                // confirmed outcome.
                foreach (var resolved in referenceMatches) CloudSync.DriverResult(resolved.Key, operationId, confirmedUpdates.Contains(resolved.Value) ? "installed" : "failed", "auto_resolve", confirmedUpdates.Contains(resolved.Value) ? "resolved_windows_update" : "install_failed", "Windows Update: " + resolved.Value.Title, new Dictionary<string, object> { ["update_identity"] = resolved.Value.UpdateIdentity });
                // OEM agents run after every Windows Update item and after the auto_resolve
                // outcomes above have been reported.
                int oemOrdinal = 0;
                foreach (var current in oemUpdates)
                {
                    oemOrdinal++;
                    // OEM items include any fallback packages added for auto_resolve references.
                    progress.SetStage(2, "Официальный OEM-агент", current.Title + " · " + oemOrdinal + " из " + oemUpdates.Count, 52);
                    CloudSync.DriverResult(current, operationId, "installing", "oem_agent");
                    Dictionary<string, string> before;
                    try
                    {
                        // Versions are read before and after the agent runs. ChangedDrivers turns
                        // the two readings into a count of drivers whose version differs.
                        before = await Task.Run(() => DriverCoverage712.DriverVersions());
                        string resultFile = Path.Combine(resultFolder, "oem-" + operationId + "-" + oemOrdinal + ".result");
                        // The agent worker gets the agent key and a result path in place of a
                        // request file.
                        await Task.Run(() => { if (OperationRunner.Run(OperationRegistry.Find("install_oem_agent"), current.OemAgentKey, resultFile) != 0) throw new InvalidOperationException("OEM-агент не вернул результат."); });
                        if (!File.Exists(resultFile)) throw new InvalidOperationException("OEM-агент не вернул результат.");
                        string value = File.ReadAllText(resultFile, System.Text.Encoding.UTF8); File.Delete(resultFile);
                        // Non-numeric result text fails the item, even though the agent process
                        // itself exited with zero.
                        if (!int.TryParse(value, out int resultCode)) throw new InvalidOperationException("Некорректный результат OEM-агента.");
                        // A 3010 result code marks the whole operation as needing a reboot.
                        rebootRequired = rebootRequired || resultCode == 3010;
                        var after = await Task.Run(() => DriverCoverage712.DriverVersions());
                        int changedDrivers = DriverCoverage712.ChangedDrivers(before, after);
                        bool driverChanged = changedDrivers > 0;
                        // The status depends only on observed version changes, and the exit code
                        // picks just the message. For example, 0 changed with code 259 is skipped
                        // with "no recommendations", and 0 changed with code 0 is skipped with the
                        // reboot hint.
                        string status = driverChanged ? "installed" : "skipped";
                        string resultMessage = driverChanged ? "Изменение версий драйверов подтверждено: " + changedDrivers : resultCode == 259 ? "Агент не нашёл подходящих рекомендаций." : "Агент завершился. Изменение версий драйверов пока не подтверждено; может потребоваться перезагрузка.";
                        CloudSync.DriverResult(current, operationId, status, "oem_agent", value, resultMessage, new Dictionary<string, object> { ["agent"] = current.OemAgentKey, ["changed_drivers"] = changedDrivers, ["reboot_required"] = resultCode == 3010 });
                        // A skipped OEM run adds nothing to failures or success, so on its own it
                        // does not make the final status failed.
                        if (driverChanged) { success++; DriverResolutionCache.Mark(current, "installed_oem_agent"); }
                        // A broad OEM scan is useful evidence, but its exit code is not an item-level
                        // version proof. Never upgrade unresolved devices from a successful check.
                        foreach (var resolved in referencePackages.Where(entry => entry.Value == current).ToList()) CloudSync.DriverResult(resolved.Key, operationId, "skipped", "auto_resolve", "oem_check_completed", "Проверка OEM завершена; отдельный результат для этого устройства не подтверждён.", new Dictionary<string, object> { ["agent"] = current.OemAgentKey });
                    }
                    catch (Exception exception) { failures.Add(current.Title + ": " + exception.Message); CloudSync.DriverResult(current, operationId, "failed", "oem_agent", "install_failed", exception.Message); foreach (var resolved in referencePackages.Where(entry => entry.Value == current).ToList()) CloudSync.DriverResult(resolved.Key, operationId, "failed", "auto_resolve", "install_failed", exception.Message); }
                }
                int verifiedOrdinal = 0;
                foreach (var finding in verifiedPackages)
                {
                    // The ordinal is passed to the download and keeps this item's files apart from
                    // the others.
                    verifiedOrdinal++; progress.SetStage(2, "Проверенный OEM-пакет", finding.Title + " · загрузка, SHA-256 и подпись", 64);
                    CloudSync.DriverResult(finding, operationId, "downloading", "verified_package");
                    try
                    {
                        // The snapshot is read before download and install, to serve as the
                        // baseline for the later comparison.
                        var before = await Task.Run(() => DriverPostInstall719.Read());
                        string downloaded = await DownloadVerifiedPackageAsync(finding, operationId, verifiedOrdinal);
                        // The manifest path doubles as the result path: the worker writes manifest
                        // + ".result".
                        string manifest = VerifiedDriverPackageInstaller.CreateManifest(finding, downloaded, operationId);
                        CloudSync.DriverResult(finding, operationId, "installing", "verified_package");
                        await Task.Run(() => { if (OperationRunner.Run(OperationRegistry.Find("install_verified_driver_package"), manifest, operationId) != 0) throw new InvalidOperationException("Установщик не вернул подтверждение."); });
                        string resultFile = manifest + ".result";
                        if (!File.Exists(resultFile)) throw new InvalidOperationException("Установщик не вернул подтверждение.");
                        string resultText = File.ReadAllText(resultFile, System.Text.Encoding.UTF8); File.Delete(resultFile);
                        if (!int.TryParse(resultText, out int resultCode)) throw new InvalidOperationException("Некорректный результат установщика.");
                        // Codes 3010 and 1641 both set the reboot flag and are also passed to
                        // Report as the reboot hint.
                        rebootRequired = rebootRequired || resultCode == 3010 || resultCode == 1641;
                        // A 259 code counts as already current, with no device re-read, and the
                        // loop skips straight to the next package.
                        if (resultCode == 259) { DriverResolutionCache.Mark(finding, "up_to_date_verified_package"); CloudSync.DriverResult(finding, operationId, "skipped", "verified_package", resultText, "Устройство уже использует более подходящий или новый драйвер."); alreadyCurrent++; continue; }
                        // Unlike the Windows Update loop, devices are matched after install here
                        // and then compared against the earlier snapshot.
                        var relevantAfter = DriverCandidates719.Match(finding, result).Devices.Select(d => d.DeviceId).ToArray();
                        var after = await Task.Run(() => DriverPostInstall719.WaitForChange(relevantAfter, before, finding.Version));
                        var diagnostic = DriverPostInstall719.Report(relevantAfter, before, after, resultCode == 3010 || resultCode == 1641);
                        // An unconfirmed change is a failure with verification_pending, and it
                        // also makes the rollback offer possible.
                        if (!DriverPostInstall719.Confirmed(relevantAfter, before, after, finding.Version)) { string reason = "Изменение версии и исправное состояние устройства не подтверждены. Возможно, нужна перезагрузка."; failures.Add(finding.Title + ": " + reason); CloudSync.DriverResult(finding, operationId, "failed", "verified_package", "verification_pending", reason, diagnostic); continue; }
                        // The result text is stored as the raw code with the confirmation details.
                        DriverResolutionCache.Mark(finding, "installed_verified_package"); CloudSync.DriverResult(finding, operationId, "installed", "verified_package", resultText, "Новая версия подтверждена повторным чтением Windows", diagnostic); success++;
                    }
                    catch (Exception exception) { failures.Add(finding.Title + ": " + exception.Message); CloudSync.DriverResult(finding, operationId, "failed", "verified_package", "install_failed", exception.Message); }
                }
                int packageIndex = 0;
                foreach (var finding in wingetPackages)
                {
                    // WinGet items use OemAgentKey as their package id, both when running the
                    // worker and in every report.
                    packageIndex++; progress.SetStage(2, "Официальный компонент", finding.Title + " · " + packageIndex + " из " + wingetPackages.Count, 72);
                    // The installing record carries empty code and message fields but always
                    // includes package_id.
                    CloudSync.DriverResult(finding, operationId, "installing", "winget_package", "", "", new System.Collections.Generic.Dictionary<string, object> { ["package_id"] = finding.OemAgentKey });
                    try
                    {
                        // The result file name carries the operation id and index, matching the
                        // naming of the other channels.
                        string resultFile = Path.Combine(resultFolder, "winget-" + operationId + "-" + packageIndex + ".result");
                        await Task.Run(() => { if (OperationRunner.Run(OperationRegistry.Find("install_winget_package"), finding.OemAgentKey, resultFile) != 0) throw new InvalidOperationException("WinGet не вернул результат."); });
                        if (!File.Exists(resultFile)) throw new InvalidOperationException("WinGet не вернул результат.");
                        // Only the worker's success codes (0, 3010, 1641, and 259 for already
                        // current) count; unparsable text or any other code is a failure. There is
                        // no version check for winget items.
                        string resultText = File.ReadAllText(resultFile, System.Text.Encoding.UTF8); File.Delete(resultFile);
                        if (!int.TryParse(resultText, out int resultCode) || resultCode != 0 && resultCode != 3010 && resultCode != 1641 && resultCode != 259) throw new InvalidOperationException("Некорректный результат WinGet: " + resultText);
                        // 259 counts as already current. The other accepted codes (0, 3010 and
                        // 1641) all count as installed.
                        if (resultCode == 259) { DriverResolutionCache.Mark(finding, "up_to_date_winget"); CloudSync.DriverResult(finding, operationId, "skipped", "winget_package", resultText, "Компонент уже актуален.", new System.Collections.Generic.Dictionary<string, object> { ["package_id"] = finding.OemAgentKey }); alreadyCurrent++; }
                        else { DriverResolutionCache.Mark(finding, "installed_winget"); CloudSync.DriverResult(finding, operationId, "installed", "winget_package", resultText, "", new System.Collections.Generic.Dictionary<string, object> { ["package_id"] = finding.OemAgentKey }); success++; }
                    }
                    catch (Exception exception) { failures.Add(finding.Title + ": " + exception.Message); CloudSync.DriverResult(finding, operationId, "failed", "winget_package", "install_failed", exception.Message, new System.Collections.Generic.Dictionary<string, object> { ["package_id"] = finding.OemAgentKey }); }
                }
                // A new scan runs before the report is built, and it is awaited on the UI flow.
                progress.SetStage(3, "Проверяем компьютер после установки", "Успешные Update ID убираются из списка; ошибки остаются с точным кодом.", 82); await ScanAsync(false, true);
                progress.SetStage(4, "Сохраняем полный отчёт", "Результаты доступны в админке по OP-ID и REPORT-ID.", 94);
                // reportId stays empty if the report call fails, and it is sent as empty in the
                // final record.
                string reportId = "";
                // A missing report_id key gives an empty id rather than an error.
                try { var report = await Task.Run(() => CloudSync.CreateInstallReport(operationId, withLog: false)); reportId = Convert.ToString(report.ContainsKey("report_id") ? report["report_id"] : ""); }
                catch (Exception exception) { failures.Add("Отчёт: " + exception.Message); }
                // Any entry in failures fails the operation, including verification_pending items
                // and a report error when every install succeeded.
                string finalStatus = failures.Count == 0 ? "completed" : "failed";
                // This closing record reuses the "drivers.auto_install" type from the created
                // record, now with the final tallies.
                CloudSync.Operation(operationId, "drivers.auto_install", finalStatus, new System.Collections.Generic.Dictionary<string, object> { ["report_id"] = reportId, ["success_count"] = success, ["already_current"] = alreadyCurrent, ["failure_count"] = failures.Count, ["reboot_required"] = rebootRequired });
                HistoryStore.Add("driver_install", operationId + " · " + reportId, finalStatus);
                // The window succeeds only when failures is empty. Skipped OEM runs and references
                // do not appear in the counts.
                progress.Complete(failures.Count == 0, "Установлено и подтверждено: " + success + ". Уже актуальны: " + alreadyCurrent + ". Ошибок: " + failures.Count + ". REPORT-ID: " + reportId + (failures.Count > 0 ? "\n" + string.Join("\n", failures) : ""));
                // Rollback is offered only when failures exist and a restore point was created,
                // which happens only when managedChanges was non-empty.
                if (failures.Count > 0 && managedChanges.Count > 0 && MessageBox.Show("Некоторые пакеты не подтвердили установку. Открыть восстановление Windows?", "ElbeVio — доступен откат", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes) Process.Start(new ProcessStartInfo { FileName = "rstrui.exe", UseShellExecute = true });
                // The reboot prompt shows if any item flagged a reboot or the analyzer reports one
                // already pending.
                if (rebootRequired || AdvancedAnalyzer.Analyze().PendingRestart) RebootCoordinator.Prompt(this, operationId);
                // Manual items get their skipped record last, only on this normal path. An earlier
                // exception leaves them with just "selected".
                foreach (var blocked in manualPackages) CloudSync.DriverResult(blocked, operationId, "skipped", "manual", "blocked_by_policy", "");
            }
            catch (Exception exception) { currentInstall?.Complete(false, exception.Message); DriverNotice("Установка остановлена", exception.Message); }
            finally { DriverPermits713.ReleaseUnstarted(); currentInstall = null; }
        }
    }
}
