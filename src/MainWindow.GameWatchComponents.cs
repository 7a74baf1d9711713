/*
 * Two MainWindow handlers share busy flags so that game watching, scanning and component
 * installation do not overlap. GameWatch runs on each event while a boost session is active. It
 * refreshes a telemetry line and calls MeasureGame. Once SameGame no longer matches the watched
 * game, it restores the saved settings on a worker thread and stops the watcher. InstallComponents
 * installs the chosen components one at a time through ElevateSelfWait, then checks the JSON
 * report each run leaves and journals it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Interop;

namespace GarsaTor {
    public sealed partial class MainWindow : Window {
        async void GameWatch(object o, EventArgs e) {
            // The handler is async void and awaits the restore, so another event can arrive before
            // the earlier one finishes. This flag makes that later event return at once.
            if (gameWatchBusy) return;
            if (!GameBoost713.Active) { StopGameWatcher(); return; }
            try {
                // Any failure while reading memory or formatting the text is swallowed, so
                // telemetry never stops the watch. The escaped format renders an elapsed time of
                // 1h 5m 3s as 01:05:03.
                if (boostTelemetry != null)
                    boostTelemetry.Text = "Сеанс: " + (DateTime.Now - boostStarted).ToString("hh\\:mm\\:ss") + " · доступно RAM: " +
                                             new WindowsBoost713().FreeMemory() + " МБ";
            } catch { }
            MeasureGame();
            // Restoration starts only when a game is recorded and SameGame reports it no longer
            // matches.
            if (watchedGame == null || SameGame(watchedGame)) return;
            gameWatchBusy = true;
            try {
                bool restored = await Task.Run(() => GameBoost713.Engine.Restore());
                // A false result means a partial restore. The watcher is stopped so the restore is
                // not retried on the next event, and the window is brought back with the engine
                // log.
                if (!restored) {
                    Journal714.Record("boost_restore", "partial", String.Join("\n", GameBoost713.Engine.Log), GameBoost713.Engine.Metrics);
                    StopGameWatcher();
                    ShowFromTray();
                    Toast("Нужно восстановление", String.Join("\n", GameBoost713.Engine.Log));
                    return;
                }
                StopGameWatcher();
                await Task.Run(() => Journal714.Flush());
                await Task.Run(() => GameBoost713.Report("boost_restore", "restored", "Игра завершилась. Прежние настройки восстановлены."));
                // The Game Boost page is redrawn only if it is the page currently shown.
                if (currentPage == "Game Boost") ShowGameBoost();
                if (tray != null) tray.ShowBalloonTip(4000, "Игровой сеанс завершён", "Питание и приоритет восстановлены.", System.Windows.Forms.ToolTipIcon.Info);
            } catch (Exception ex) {
                StopGameWatcher();
                Journal714.Record("boost_restore", "failed", ex.Message, null);
                UpdateLog.Write("boost.autorestore", ex.Message);
                ShowFromTray();
                Toast("Восстановление Game Boost", ex.Message);
            } finally {
                // The flag is cleared on every exit path, including the early return after a
                // partial restore.
                gameWatchBusy = false;
            }
        }

        async Task InstallComponents(Button button, IEnumerable<Component720> values) {
            var items = values.ToArray();
            if (items.Length == 0) {
                Toast("Ничего не выбрано", "Отметьте нужные игровые компоненты.");
                return;
            }
            // Installation is refused while a scan, another install or a boost session is running.
            if (driverInstallRunning || scanBusy || GameBoost713.Active) {
                Toast("Операция недоступна", "Завершите проверку, установку или игровой сеанс.");
                return;
            }
            // The flag and the disabled button are both reset in finally, which also covers
            // declining the confirmation dialog.
            driverInstallRunning = true;
            button.IsEnabled = false;
            OperationProgressWindow progress = null;
            try {
                // If the feature check throws, the outer catch runs with progress still null, so
                // only a toast appears.
                await Task.Run(() => GameBoost713.RequireFeature("driver_install"));
                var question = "Установить или обновить выбранные компоненты?\n\n" + String.Join("\n", items.Select(c => c.Name)) +
                               "\n\nИспользуются условия лицензий выбранных компонентов. Перезагрузка автоматически не выполняется.";
                if (MessageBox.Show(question, "ElbeVio — игровые компоненты", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                progress = new OperationProgressWindow("Установка игровых компонентов") { Owner = this };
                progress.Show();
                int confirmed = 0;
                var errors = new List<string>();
                for (int i = 0; i < items.Length; i++) {
                    var c = items[i];
                    var operationId = progress.OperationId;
                    try {
                        // The percentage uses integer division. For 3 items the stages show 15, 36
                        // and 58.
                        progress.SetStage(2, "Скачивание, проверка и установка", c.Name + " · " + (i + 1) + " / " + items.Length, 15 + 65 * i / items.Length);
                        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor", "Components");
                        Directory.CreateDirectory(folder);
                        // The report name combines the operation id and the item index, so each
                        // item reads its own file.
                        var report = Path.Combine(folder, operationId + "-" + i + ".json");
                        Journal714.Record("component.install", "started", c.Name, new Dictionary<string, object> {
                            {"operation_id", operationId}, {"package_id", c.Key}});
                        // The elevated copy receives the package key and the report path as quoted
                        // arguments, and this call waits for it to exit.
                        await Task.Run(() => ElevateSelfWait("--install-component \"" + c.Key + "\" \"" + report + "\""));
                        if (!File.Exists(report)) throw new InvalidOperationException("Установщик не сохранил отчёт.");
                        var result = new System.Web.Script.Serialization.JavaScriptSerializer()
                            .Deserialize<ComponentResult720>(File.ReadAllText(report, System.Text.Encoding.UTF8));
                        // A missing report, an unparsable report or a key mismatch throws into the
                        // per-item catch, so the loop goes on to the next component.
                        if (result == null || result.Key != c.Key) throw new InvalidOperationException("Отчёт не соответствует выбранному компоненту.");
                        Journal714.Record("component.install", result.State, c.Name + " · " + result.Message, new Dictionary<string, object> {
                            {"operation_id", operationId}, {"package_id", c.Key}, {"before", result.Before}, {"after", result.After},
                            {"exit_code", result.ExitCode}, {"reboot_required", result.Reboot}, {"log_path", result.Log}});
                        HistoryStore.Add("component_install", c.Name + " · " + result.Message, result.State);
                        // Both "installed" and "skipped" count as confirmed. Any other state is
                        // listed as an error with its message.
                        if (result.State == "installed" || result.State == "skipped") confirmed++;
                        else errors.Add(c.Name + ": " + result.Message);
                        if (result.Reboot) Toast("Требуется перезагрузка", c.Name + ". Сохраните работу и перезагрузите ПК позже.");
                    } catch (Exception ex) {
                        errors.Add(c.Name + ": " + ex.Message);
                        Journal714.Record("component.install", "failed", c.Name + " · " + ex.Message, new Dictionary<string, object> {
                            {"operation_id", operationId}, {"package_id", c.Key}});
                    }
                }
                // The progress window reports success only if no item added an error.
                progress.Complete(errors.Count == 0, "Подтверждено / уже установлено: " + confirmed + ".\n" + String.Join("\n", errors));
            } catch (Exception ex) {
                // The progress window is null when the failure happened before it was created.
                if (progress != null) progress.Complete(false, ex.Message);
                Toast("Установка не завершена", ex.Message);
            } finally {
                driverInstallRunning = false;
                button.IsEnabled = true;
            }
        }
    }
}
