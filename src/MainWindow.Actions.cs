/*
 * Holds the main window's action handlers. Most handlers first run a server-side feature check or
 * other blocking call on a thread-pool task, then report the outcome through Toast, HistoryStore
 * and ClientTelemetry. Each telemetry action is created first, and its returned id is later
 * updated to "completed" or "failed" at progress 100, so one id follows the operation from start
 * to end. The handlers share window state: the diagnostic fields result and advanced, the
 * contentHost panel, and the driverInstallRunning flag that guards driver installation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace GarsaTor
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Success only tells the user to refresh the account status and reopen the section; this
        /// method changes no window state itself. Any exception from the check becomes the toast's
        /// body text.
        /// </summary>
        private async void AdvancedLogin()
        {
            try
            {
                await System.Threading.Tasks.Task.Run(delegate { GameBoost713.RequireFeature("advanced_diagnostics"); });
                Toast("Доступ разрешён", "Сервер разрешил диагностику. Обновите статус аккаунта и откройте раздел снова.");
            }
            catch (Exception ex) { Toast("Причина ограничения", ex.Message); }
        }

        private async void AdvancedScan()
        {
            // A failed check returns here, so the progress dialog never opens.
            try { await System.Threading.Tasks.Task.Run(delegate { GameBoost713.RequireFeature("advanced_diagnostics"); }); }
            catch (Exception ex) { Toast("Функция тарифа", ex.Message); return; }
            DiagnosticProgressWindow progress = new DiagnosticProgressWindow();
            progress.Owner = this;
            // ShowDialog blocks this handler until the progress window closes, and only then are
            // its Scan and Snapshot read.
            progress.ShowDialog();

            // When the dialog leaves Scan or Snapshot null, the earlier value stays in place.
            // ShowDiagnostics runs in every case that reaches this point.
            if (progress.Scan != null)
            {
                result = progress.Scan;
            }

            if (progress.Snapshot != null)
            {
                advanced = progress.Snapshot;
            }

            ShowDiagnostics();
        }

        private async void CleanupSafe()
        {
            // The active-session check runs before the confirmation box, so the user is never
            // asked during a game.
            if (GameBoost713.Active) { Toast("Идёт игра", "Очистка доступна после игрового сеанса."); return; }
            // Any answer other than Yes stops here, before the feature check or any telemetry
            // record.
            if (MessageBox.Show("Удалить старые временные файлы текущего пользователя?", "ElbeVio", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try { await System.Threading.Tasks.Task.Run(delegate { GameBoost713.RequireFeature("cleanup"); }); }
            catch (Exception ex) { Toast("Очистка недоступна", ex.Message); return; }
            // The id is created before any work starts, so both the completed update and the
            // failed update in the catch refer to the same action.
            string actionId = ClientTelemetry.Action("cleanup.safe", "Безопасная очистка", "created", 0, "Анализ временных файлов", 30, new Dictionary<string, object>());
            try
            {
                // Item1 is the number of files deleted and Item2 is the number of bytes freed.
                // Both go into the telemetry data, the history entry and the toast.
                Tuple<int,long> result = await System.Threading.Tasks.Task.Run(delegate { return SafeCleaner.CleanUserTemp(); });
                var data = new Dictionary<string,object>{{"files",result.Item1},{"bytes",result.Item2}};
                HistoryStore.Add("cleanup", actionId + " · " + result.Item1 + " files", AdvancedFormat.Bytes(result.Item2));
                ClientTelemetry.Event("cleanup.completed", "Safe cleanup completed", data);
                ClientTelemetry.ActionUpdate(actionId, "cleanup.safe", "Безопасная очистка", "completed", 100, "Готово", 0, data);
                Toast("Очистка завершена", actionId + ". Удалено файлов: " + result.Item1 + ". Освобождено: " + AdvancedFormat.Bytes(result.Item2) + ".");
                // The rescan sits inside the try, so an exception it throws also reaches the catch
                // below and marks the action failed.
                await ScanAsync(false, false);
            }
            catch (Exception ex)
            {
                ClientTelemetry.ActionUpdate(actionId, "cleanup.safe", "Безопасная очистка", "failed", 100, "Ошибка", 0, null, ex.Message);
                Toast("Очистка не завершена", ex.Message);
            }
        }

        private async void OpenJournal()
        {
            // The flush is awaited before ShowHistory runs, so the history view is built only
            // after it finishes.
            await System.Threading.Tasks.Task.Run(delegate { Journal714.Flush(); });
            ShowHistory();
        }

        private async void OpenGameAdvisor()
        {
            // The whole page is rebuilt on each call, which is what lets the refresh card below
            // reuse this method.
            contentHost.Children.Clear();
            ScrollViewer scroll = Scroll();
            StackPanel root = new StackPanel();
            scroll.Content = root;
            contentHost.Children.Add(scroll);
            root.Children.Add(SectionTitle(PulseLocalization.Text("Анализ запущенных игр", "Running game analysis"), PulseLocalization.Text("Только чтение состояния и безопасные рекомендации. Файлы игр не меняются без отдельного явного подтверждения.", "Read-only analysis and safe recommendations. Game files are never changed without separate explicit approval.")));
            // With no games, the alert is added, the loop below runs zero times, and the refresh
            // card is still appended.
            var games = await System.Threading.Tasks.Task.Run(delegate { return GameAdvisor.Analyze(); });
            if (games.Count == 0) root.Children.Add(SimpleAlert(PulseLocalization.Text("Игры не обнаружены", "No games detected"), PulseLocalization.Text("Запустите игру и обновите этот раздел. ElbeVio проверит процесс, GPU, частоту экрана и системные игровые параметры.", "Start a game and refresh this page. ElbeVio will inspect the process, GPU, display refresh rate, and Windows gaming settings."), Cyan));
            foreach (GameAdvice game in games)
            {
                Border card = Card(new Thickness(0,0,0,12));
                card.Padding = new Thickness(20);
                StackPanel s = new StackPanel();
                s.Children.Add(T(game.Name + " · " + game.Executable, 17, Text, FontWeights.SemiBold));
                foreach (string r in game.Recommendations) s.Children.Add(new TextBlock() { Text = "• " + r, Foreground = B(Muted), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,7,0,0) });
                // Uploads run one game at a time, and each is awaited before the next card is
                // added. A blank or whitespace report id shows the deferred-save note instead of
                // an id.
                string report = await System.Threading.Tasks.Task.Run(delegate { return GameAdvisor.Upload(game); });
                s.Children.Add(new TextBlock() { Text = string.IsNullOrWhiteSpace(report) ? PulseLocalization.Text("Отчёт сохранится при следующей связи.", "The report will be saved at the next connection.") : "REPORT-ID: " + report, Foreground = B(Cyan), Margin = new Thickness(0,12,0,0) });
                card.Child = s; root.Children.Add(card);
            }
            // Passing OpenGameAdvisor as the action makes refresh clear contentHost and repeat the
            // full analysis and upload.
            root.Children.Add(ActionCard(PulseLocalization.Text("Обновить анализ", "Refresh analysis"), PulseLocalization.Text("Повторно прочитать только запущенные процессы и системные параметры.", "Read running processes and system settings again."), PulseLocalization.Text("Обновить", "Refresh"), Green, OpenGameAdvisor));
        }

        private async void RevokeAllOtherSessions()
        {
            string actionId = ClientTelemetry.Action("security.sessions.revoke", "Завершение других сеансов", "created", 0, "Запрос серверу", 15, new Dictionary<string,object>());
            try
            {
                // The value returned by ApiPost is discarded. Only an exception sends control to
                // the failure path.
                await System.Threading.Tasks.Task.Run(delegate { return LicenseClient.ApiPost("/sessions/revoke-all", new Dictionary<string,object>()); });
                Toast("Сеансы завершены", actionId + ". Все другие активные входы отключены.");
                HistoryStore.Add("security", actionId + " · revoke other sessions", "completed");
                ClientTelemetry.ActionUpdate(actionId, "security.sessions.revoke", "Завершение других сеансов", "completed", 100, "Готово", 0, null);
            }
            catch (Exception e)
            {
                ClientTelemetry.ActionUpdate(actionId, "security.sessions.revoke", "Завершение других сеансов", "failed", 100, "Ошибка", 0, null, e.Message);
                Toast("Не удалось завершить сеансы", e.Message);
            }
        }

        private async void OpenPortal()
        {
            // An empty string is passed to CreateWebSessionAsync; the link it returns decides
            // success below.
            string actionId = ClientTelemetry.Action("account.portal.open", "Открытие личного кабинета", "created", 0, "Создание одноразовой ссылки", 15, new Dictionary<string,object>());
            try
            {
                ApiResult link = await LicenseClient.CreateWebSessionAsync("");
                // CreateWebSessionAsync keeps only an absolute https URL; without one the server
                // error, or the missing link, is reported through the failure path.
                if (!link.Success || string.IsNullOrWhiteSpace(link.RedirectUrl)) throw new InvalidOperationException(link.Success || string.IsNullOrWhiteSpace(link.Message) ? "Сервер не создал безопасную ссылку." : link.Message);
                // Process.Start with a URL opens it in the default browser.
                Process.Start(link.RedirectUrl);
                // History and the completed update are written only after Process.Start returns
                // without throwing.
                HistoryStore.Add("account", actionId + " · one-time login", "opened");
                ClientTelemetry.ActionUpdate(actionId, "account.portal.open", "Открытие личного кабинета", "completed", 100, "Открыто", 0, null);
            }
            catch (Exception e)
            {
                ClientTelemetry.ActionUpdate(actionId, "account.portal.open", "Открытие личного кабинета", "failed", 100, "Ошибка", 0, null, e.Message);
                Toast("Кабинет не открыт", e.Message);
            }
        }

        private async void InstallSelected(object sender, RoutedEventArgs e)
        {
            // This is a re-entrancy guard. A second click while an install runs only shows a
            // toast.
            if (driverInstallRunning)
            {
                Toast("Установка выполняется", "Дождитесь текущей операции.");
                return;
            }

            // The flag is set before the first await. Because the handler runs on the UI thread,
            // any later click already sees it as true.
            driverInstallRunning = true;

            Button installButton = sender as Button;
            // The original content is saved so the finally block can restore the button after the
            // temporary "checking" label.
            object installButtonOriginalContent = installButton == null ? null : installButton.Content;

            if (installButton != null)
            {
                installButton.IsEnabled = false;
                installButton.Content = "Проверяем…";
            }

            try
            {
                await InstallSelectedCore(sender, e);
            }
            catch (Exception ex)
            {
                // Only exceptions that escape InstallSelectedCore are journaled, under
                // "drivers.preflight".
                Journal714.Record("drivers.preflight", "failed", ex.Message, null);
                Toast("Установка не началась", ex.Message);
            }
            finally
            {
                // The finally block clears the flag and re-enables the button on both the success
                // path and the failure path, so a failed install does not lock further attempts.
                driverInstallRunning = false;
                if (installButton != null)
                {
                    installButton.Content = installButtonOriginalContent;
                    installButton.IsEnabled = true;
                }
            }
        }
    }
}
