/*
 * Builds four tool pages of the main window from shared page, card and button helpers: the
 * assistant page, the Wi-Fi page, the network and sound repair page and the service page. The
 * check and repair cards are made by CheckCard and RepairCard, which wire each button to a check
 * delegate or to RepairAsync and pass in the card's own text and controls. RunRepairWorker starts
 * the elevated repair worker with an action key and a result-file path.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace GarsaTor
{
    /// <summary>
    /// The pages «Помощник», «Wi-Fi», «Восстановление» and «Служба»: each hosts the pieces that
    /// MainWindow.NewsHealthService.cs and MainWindow.ToolActions.cs already hold.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Existing chat history from aiMessages is drawn once, when the page is built. The prompt
        /// and its buttons are added below it.
        /// </summary>
        void ShowAssistant()
        {
            var stack = PremiumPage();
            stack.Children.Add(SectionTitle("Помощник ElbeVio", "Pulse AI и база знаний: вопросы о компьютере, Windows и играх"));
            var conversation = new StackPanel(); stack.Children.Add(conversation);
            // Each message is a map with "role" and "content". Role "user" gets the "Вы" heading
            // and the darker card; any other role gets "Ответ" and the lighter card.
            foreach (var message in aiMessages) conversation.Children.Add(PremiumCard(Copy((message["role"] == "user" ? "Вы\n" : "Ответ\n") + message["content"], 13), message["role"] == "user" ? "#1C1C25" : "#24202E"));
            var prompt = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, Margin = new Thickness(0, 12, 0, 8) };
            var includePc = new CheckBox { Content = "Приложить показатели этого ПК, если вопрос о нём", IsChecked = true, Foreground = B(Muted) };
            var status = Copy("", 12); var send = PrimaryButton("Спросить"); send.HorizontalAlignment = HorizontalAlignment.Left; send.Margin = new Thickness(0, 10, 0, 10);
            // SendQuestionAsync gets the status line, conversation panel, prompt, checkbox and
            // button, so it works on this page's controls only.
            send.Click += (_, __) => SendQuestionAsync(status, conversation, prompt, includePc, send);
            var suggestions = new WrapPanel();
            // The foreach variable is fresh in each pass, so every suggestion button passes its
            // own question to AskSuggested and not the last one in the array.
            foreach (var question in new[] { "Почему компьютер тормозит?", "Какие драйверы обновить?", "Нет звука — что проверить?" }) { var ask = SecondaryButton(question, Accent); ask.Margin = new Thickness(0, 0, 8, 8); ask.Click += (_, __) => AskSuggested(prompt, question); suggestions.Children.Add(ask); }
            // The local rule base answers without the AI service: it reads one scan and one
            // analysis of this PC.
            var local = SecondaryButton("Локальный разбор без ИИ", Cyan);
            // The question is read before Task.Run because a TextBox may only be read on the UI
            // thread. A placeholder card appears at once and its text is later replaced by the
            // answer or by the exception message. The button stays disabled while the analysis
            // runs and is enabled again in finally, even after an error.
            local.Click += async (_, __) => { local.IsEnabled = false; var question = prompt.Text; var answer = Copy("Проверяем компьютер…", 13); conversation.Children.Add(PremiumCard(answer, "#24202E")); try { answer.Text = await Task.Run(() => LocalSupportAssistant.Analyze(question)); } catch (Exception ex) { answer.Text = ex.Message; } finally { local.IsEnabled = true; } };
            // These are added after the conversation panel, so the input area always sits below
            // the history.
            foreach (var element in new UIElement[] { prompt, includePc, send, status, suggestions, local }) stack.Children.Add(element);
        }

        void ShowWifi()
        {
            var stack = PremiumPage();
            stack.Children.Add(SectionTitle("Wi-Fi", "Адаптер, ответы роутера и энергосбережение Wi-Fi с возвратом прежней настройки"));
            // InspectWifiAsync matches CheckCard's Action<TextBlock, Button> and writes into that
            // card's text.
            CheckCard(stack, "Проверка покажет Wi-Fi-адаптер, скорость соединения и пять ответов роутера.", "Проверить Wi-Fi", InspectWifiAsync);
            // The performance and restore cards use the same feature key "network_repair" as the
            // network repairs and differ only in the action key.
            RepairCard(stack, "Максимальная производительность Wi-Fi", "Отключает энергосбережение Wi-Fi-адаптера в текущей схеме при питании от сети; прежнее значение сохраняется.", "wifi_performance", "network_repair");
            RepairCard(stack, "Вернуть прежний режим Wi-Fi", "Восстанавливает сохранённое значение энергосбережения адаптера.", "wifi_restore", "network_repair");
        }

        void ShowRepair()
        {
            var stack = PremiumPage();
            stack.Children.Add(SectionTitle("Восстановление сети и звука", "Каждое действие выполняется с разрешения Windows и записывается в журнал"));
            CheckCard(stack, "Состояние сетевых адаптеров появится после проверки.", "Проверить адаптеры", CheckAdaptersAsync);
            RepairCard(stack, "Очистить кэш DNS", "Помогает, когда сайты не открываются по имени. IP-адрес, Wi-Fi и VPN не меняются.", "dns", "network_repair");
            RepairCard(stack, "Сбросить Winsock", "Восстанавливает сетевой каталог Windows; потребуется перезагрузка.", "winsock", "network_repair");
            RepairCard(stack, "Перезапустить службы звука", "Перезапускает Audiosrv и AudioEndpointBuilder, если звук пропал.", "audio", "audio_repair");
        }

        void ShowService()
        {
            var stack = PremiumPage();
            stack.Children.Add(SectionTitle("Фоновая служба ElbeVio", "Служба Windows получает команды после перезагрузки и выполняет только разрешённую диагностику"));
            // The service controls are placed in the page before ReloadServiceStatus is called.
            stack.Children.Add(PremiumCard(ServiceControls(860), "#1C1C25"));
            ReloadServiceStatus();
        }

        /// <summary>
        /// One check card: the button runs the check, which writes its result into the card's text.
        /// </summary>
        void CheckCard(StackPanel stack, string text, string label, Action<TextBlock, Button> check)
        {
            // Until the check writes its result, the card shows the given text.
            var panel = new StackPanel(); var result = Copy(text, 13); var button = SecondaryButton(label, Cyan); button.HorizontalAlignment = HorizontalAlignment.Left; button.Margin = new Thickness(0, 12, 0, 0);
            // Each card's lambda captures its own result block and button, so a check never writes
            // into another card.
            button.Click += (_, __) => check(result, button);
            panel.Children.Add(result); panel.Children.Add(button); stack.Children.Add(PremiumCard(panel, "#1C1C25"));
        }

        /// <summary>
        /// One repair card: the button runs RepairAsync, which shows its progress and result in
        /// the card.
        /// </summary>
        void RepairCard(StackPanel stack, string title, string text, string action, string feature)
        {
            // The progress bar starts collapsed and is passed to RepairAsync along with the status
            // text.
            var panel = new StackPanel(); var status = Copy(text, 12); var busy = new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
            var button = SecondaryButton("Выполнить", Accent); button.HorizontalAlignment = HorizontalAlignment.Left; button.Margin = new Thickness(0, 12, 0, 0);
            button.Click += (_, __) => RepairAsync(title, action, feature, status, busy, button);
            // Order in the card: title, status text, progress bar, then the button.
            panel.Children.Add(T(title, 15, Text, FontWeights.SemiBold)); panel.Children.Add(status); panel.Children.Add(busy); panel.Children.Add(button);
            stack.Children.Add(PremiumCard(panel, "#1C1C25"));
        }

        /// <summary>
        /// Runs the elevated `--repair713` worker of this EXE and waits; the worker writes the
        /// result file that RepairAsync reads.
        /// </summary>
        static void RunRepairWorker(string action, string resultFile)
        {
            // Only the result path is quoted, so a path with spaces stays one argument. The action
            // is passed bare and must be a single token. For example, action "dns" with file
            // C:\Temp\r.json gives: --repair713 dns "C:\Temp\r.json".
            ElevateSelfWait("--repair713 " + action + " \"" + resultFile + "\"");
        }
    }
}
