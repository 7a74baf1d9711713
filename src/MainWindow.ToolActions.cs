/*
 * Event handlers for the main window's tool pages. Each one disables its button, runs blocking
 * work on a background task, writes the outcome into a TextBlock and re-enables the button in
 * finally. SendQuestionAsync adds both user and assistant turns to the shared aiMessages list, so
 * each question is sent with the whole earlier conversation. RepairAsync runs a repair through
 * RunRepairWorker, which reports back through a text file, and logs its start and end to
 * Journal714 under one operation id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace GarsaTor
{
    public sealed partial class MainWindow : Window
    {
        private async void ReloadServiceStatus()
        {
            // Lets a synchronous caller start the status refresh without awaiting it.
            await RefreshServiceStatus();
        }

        private async void SendQuestionAsync(TextBlock status, StackPanel conversation, TextBox prompt, CheckBox includePc, Button send)
        {
            var question = prompt.Text.Trim();
            // The trimmed text must be 2 to 2500 characters long; otherwise only a status message
            // is shown and the prompt keeps its text.
            if (question.Length < 2 || question.Length > 2500) { status.Text = "Введите вопрос от 2 до 2500 символов."; return; }
            send.IsEnabled = false;
            prompt.Clear();
            // The user turn is stored before the request, so if the request fails it stays in
            // aiMessages with no assistant reply after it.
            aiMessages.Add(new Dictionary<string, string>{{"role", "user"},{"content", question}});
            conversation.Children.Add(PremiumCard(Copy("Вы\n" + question, 13), "#1C1C25"));
            // Placeholder card whose text is later replaced by the reply or by the error message.
            var answer = Copy("Готовим ответ…", 13);
            conversation.Children.Add(PremiumCard(answer, "#24202E"));
            try
            {
                // Computer data is gathered only when the checkbox is ticked and ChatIntent715
                // judges that the question needs it; otherwise the context argument is null.
                var withComputer = includePc.IsChecked == true && ChatIntent715.NeedsDiagnostics(question);
                if (withComputer)
                {
                    answer.Text = "Проверяем оборудование и состояние Windows для ответа…";
                    await Task.Run(() => ComputerContext714.RefreshForAi());
                }
                var reply = await PulseAi.Ask(aiMessages, withComputer ? ComputerContext714.Health(null) : null);
                // The header depends on PulseAi.LastMode as set by Ask: "ai" gets the Pulse AI
                // header, and any other mode gets the knowledge base header.
                answer.Text = (PulseAi.LastMode == "ai" ? "Pulse AI\n" : "База знаний ElbeVio\n") + reply;
                aiMessages.Add(new Dictionary<string, string>{{"role", "assistant"},{"content", reply}});
                status.Text = "";
            }
            catch (Exception ex) { answer.Text = ex.Message; }
            finally { send.IsEnabled = true; }
        }

        private static void AskSuggested(TextBox prompt, string question)
        {
            // Only fills and focuses the prompt; sending still waits for the user.
            prompt.Text = question;
            prompt.Focus();
        }

        private static async void CheckAdaptersAsync(TextBlock state, Button check)
        {
            check.IsEnabled = false;
            try
            {
                state.Text = await Task.Run(() => Repairs713.NetworkStatus());
                Journal714.Record("network.adapters", "completed", state.Text, null);
            }
            catch (Exception ex) { state.Text = ex.Message; Journal714.Record("network.adapters", "failed", ex.Message, null); }
            finally { check.IsEnabled = true; }
        }

        private static void OpenLink(string url)
        {
            // UseShellExecute makes Windows open the URL with its default handler.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }

        private async void RepairAsync(string title, string action, string feature, TextBlock status, ProgressBar busy, Button button)
        {
            // Only the winsock action asks for confirmation; any answer other than Yes returns
            // before the button is disabled or anything is journaled.
            if (action == "winsock" && MessageBox.Show("Сброс Winsock требует перезагрузки и может изменить работу VPN. Сохраните работу. Продолжить?", "Восстановление сети", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes) return;
            button.IsEnabled = false; busy.Visibility = Visibility.Visible;
            // The id links the "started" record to the final record, and the stopwatch supplies
            // duration_ms.
            var operationId = "REPAIR-" + Guid.NewGuid().ToString("N"); var clock = Stopwatch.StartNew();
            Journal714.Record(feature, "started", title + " · операция начата", new Dictionary<string, object>{{"operation", action},{"operation_id", operationId}});
            // A Win32Exception with native code 1223, the Windows code for a cancelled operation,
            // is journaled as "cancelled" rather than "failed".
            try
            {
                Action authorize = null;
                // Every action except wifi_restore is first authorized on a background thread; if
                // that throws, no worker runs.
                if (action != "wifi_restore") { authorize = () => Repairs713.Authorize715(feature); await Task.Run(authorize); }
                var folder = Repairs713.ResultFolder();
                Directory.CreateDirectory(folder);
                var resultFile = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".txt");
                status.Text = "Ожидаем разрешение Windows и результат операции…";
                // An exception from the worker is ignored when a result file exists, so the file
                // decides the outcome; without a file the exception is rethrown.
                try { await Task.Run(() => RunRepairWorker(action, resultFile)); }
                catch { if (!File.Exists(resultFile)) throw; }
                if (!File.Exists(resultFile)) throw new InvalidOperationException("Windows не вернула результат.");
                var result = File.ReadAllText(resultFile);
                // "OK\nDone" shows "Done" and counts as success; "ERROR\nNo access" shows "No
                // access" and counts as failure.
                status.Text = result.StartsWith("OK\n", StringComparison.Ordinal) ? result.Substring(3) : result.Replace("ERROR\n", "");
                var ok = result.StartsWith("OK\n", StringComparison.Ordinal); var text = status.Text;
                HistoryStore.Add(feature, text, ok ? "completed" : "failed");
                Journal714.Record(feature, ok ? "completed" : "failed", text, new Dictionary<string, object>{{"operation", action},{"operation_id", operationId},{"result_file", resultFile},{"duration_ms", clock.ElapsedMilliseconds},{"worker_result", result},{"stage", "worker_finished"}});
            }
            catch (Exception ex) { status.Text = ex.Message; Journal714.Record(feature, ex is System.ComponentModel.Win32Exception w && w.NativeErrorCode == 1223 ? "cancelled" : "failed", ex.Message, new Dictionary<string, object>{{"operation", action},{"operation_id", operationId},{"duration_ms", clock.ElapsedMilliseconds},{"error_type", ex.GetType().Name}}); }
            finally { button.IsEnabled = true; busy.Visibility = Visibility.Collapsed; }
        }

        private static async void InspectWifiAsync(TextBlock result, Button inspect)
        {
            inspect.IsEnabled = false;
            result.Text = "Проверяем адаптер и пять ответов роутера…";
            try
            {
                Journal714.Record("wifi.scan", "started", "Проверка Wi-Fi", null);
                // Inspect runs off the UI thread; its text is both shown and journaled.
                result.Text = await Task.Run(() => Wifi713.Inspect());
                Journal714.Record("wifi.scan", "completed", result.Text, null);
            }
            catch (Exception ex) { result.Text = ex.Message; Journal714.Record("wifi.scan", "failed", ex.Message, null); }
            finally { inspect.IsEnabled = true; }
        }
    }
}
