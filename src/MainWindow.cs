/*
 * Builds the main window's pages in code: the overview, the driver-update list, devices,
 * protection tools and recommendations. The page methods other than ShowUpdates empty contentHost
 * and fill it with a scrolling stack of cards made by shared helpers such as Scroll, SectionTitle,
 * SimpleAlert and StatCard. They read shared window state: the scan result, honestHealth and
 * LicenseClient.Announcements. While result is null they show placeholder text instead of data.
 * Install actions pass findings filtered by IsAutomaticFinding to InstallSelected or
 * RunDriverSelection.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WF = System.Windows.Forms;

namespace GarsaTor
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Redraws the whole overview from the current state, so it can be called again after a
        /// scan or health refresh finishes and will reflect the new values.
        /// </summary>
        void ShowOverview()
        {
            // Clearing first replaces the previous page; without it the new scroll viewer would be
            // added on top of whatever page was shown before.
            contentHost.Children.Clear();
            var scroll = Scroll();
            var stack = new StackPanel();
            scroll.Content = stack;
            contentHost.Children.Add(scroll);

            var hero = new Border
            {
                CornerRadius = new CornerRadius(24), Padding = new Thickness(30), Margin = new Thickness(0, 0, 0, 20),
                Background = new LinearGradientBrush(C("#17284A"), C("#10352F"), 16), BorderBrush = B(C("#2B4263")), BorderThickness = new Thickness(1)
            };
            var heroGrid = new Grid();
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel();
            left.Children.Add(T(result == null ? "Начинаем диагностику" : result.Manufacturer + " " + result.Model, 23, Text, FontWeights.SemiBold));
            left.Children.Add(new TextBlock { Text = result == null ? "ElbeVio собирает сведения об оборудовании и безопасных обновлениях." : result.Windows + "  •  BIOS " + result.Bios,
                Foreground = B(C("#B7C6E6")), FontSize = 13, Margin = new Thickness(0, 10, 0, 0) });
            heroGrid.Children.Add(left);
            var scoreBox = new Border { Width = 124, Height = 70, CornerRadius = new CornerRadius(18), Background = B(C("#1A2143")), BorderBrush = B(C("#52627F")), BorderThickness = new Thickness(1) };
            var scoreStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Findings are grouped by DriverPermits713.Identity before counting, so several
            // findings with the same identity count as one confirmed update.
            var confirmed = result == null ? 0 : result.Findings.Where(DriverPermits713.Confirmed).GroupBy(DriverPermits713.Identity).Count();
            // Each confirmed update costs 6 points and each problem device 12, with a floor of 60.
            // For example, 2 updates and 1 problem device give 100 - 12 - 12 = 76, while 5 updates
            // and 2 devices would give 46 and are raised to 60. Before the first scan the score
            // reads 100.
            var score = result == null ? 100 : Math.Max(60, 100 - confirmed * 6 - result.ProblemDevices * 12);
            // The colour switches at 85: a score of 88 is green, but 85 or 76 is amber.
            scoreStack.Children.Add(T(score + "%", 24, score > 85 ? Green : Amber, FontWeights.Bold, HorizontalAlignment.Center));
            scoreStack.Children.Add(T("Состояние", 10, Muted, FontWeights.SemiBold, HorizontalAlignment.Center));
            scoreBox.Child = scoreStack;
            Grid.SetColumn(scoreBox, 1);
            heroGrid.Children.Add(scoreBox);
            hero.Child = heroGrid;
            stack.Children.Add(hero);

            // At most the first three announcements are shown. Each is a key/value dictionary, and
            // missing keys fall back to a default title, an empty body and "info" severity.
            if (LicenseClient.Announcements.Count > 0)
            {
                stack.Children.Add(SectionTitle("Сообщения ElbeVio", "Адресные уведомления от администратора"));
                foreach (var message in LicenseClient.Announcements.Take(3))
                {
                    var title = Convert.ToString(message.ContainsKey("title") ? message["title"] : "Уведомление");
                    var body = Convert.ToString(message.ContainsKey("body") ? message["body"] : "");
                    var severity = Convert.ToString(message.ContainsKey("severity") ? message["severity"] : "info");
                    // Any severity other than critical, warning or success, including "info", gets
                    // the accent colour.
                    var color = severity == "critical" ? Red : severity == "warning" ? Amber : severity == "success" ? Green : Accent;
                    stack.Children.Add(SimpleAlert(title, body, color));
                    var action = Convert.ToString(message.ContainsKey("action_url") ? message["action_url"] : "");
                    if (action.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        var button = SecondaryButton("Открыть сообщение", color);
                        // The negative top margin pulls the button up under the alert it belongs
                        // to.
                        button.Margin = new Thickness(0, -8, 0, 14); button.HorizontalAlignment = HorizontalAlignment.Left;
                        // Process.Start with a URL hands it to the system's default handler,
                        // normally the browser.
                        button.Click += (_, __) => Process.Start(action);
                        stack.Children.Add(button);
                    }
                }
            }

            var stats = new Grid { Margin = new Thickness(0, 0, 0, 20) };
            for (var i = 0; i < 3; i++) stats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The three stat cards take columns 0, 1 and 2 of the star-sized grid, and show an
            // ellipsis until a scan result exists.
            stats.Children.Add(StatCard("АВТО-ОБНОВЛЕНИЯ", result == null ? "…" : confirmed.ToString(), confirmed > 0 ? Amber : Green, "Без ручных страниц", 0));
            stats.Children.Add(StatCard("УСТРОЙСТВА", result == null ? "…" : result.ProblemDevices.ToString(), (result != null && result.ProblemDevices > 0) ? Red : Green, "Требуют внимания", 1));
            stats.Children.Add(StatCard("ЗАЩИТА", "ВКЛ", Green, "Контроль изменений", 2));
            stack.Children.Add(stats);

            // The four health indexes (disk, devices, updates, reboot) each carry up to 25 points;
            // an index Windows could not measure shows a dash instead of a number.
            if (honestHealth != null)
            {
                stack.Children.Add(SectionTitle("Здоровье ПК · " + honestHealth.overall, honestHealth.summary));
                var indexes = new Grid { Margin = new Thickness(0, 0, 0, 20) };
                // One column is added per health index as the loop runs, and Count - 1 places each
                // card in the column just created. For example, four indexes give four equal
                // columns, 0 to 3. A full score is green and a partial one amber.
                foreach (var index in honestHealth.health_indexes) { indexes.ColumnDefinitions.Add(new ColumnDefinition()); indexes.Children.Add(StatCard(index.name.ToUpperInvariant(), index.score == null ? "—" : index.score + " / " + index.maximum, index.score == null ? Muted : index.score == index.maximum ? Green : Amber, index.reason, indexes.ColumnDefinitions.Count - 1)); }
                stack.Children.Add(indexes);
            }
            AddHealthAssistant(stack);

            stack.Children.Add(SectionTitle("Приоритетные действия", "Самое важное по результатам анализа"));
            // Before the first scan the method stops here, so only the placeholder appears under
            // the priority heading.
            if (result == null) { stack.Children.Add(Empty("Выполняется первичная проверка…")); return; }
            // The all-clear message needs both counts to be zero; one problem device alone is
            // enough to list items instead.
            if (confirmed == 0 && result.ProblemDevices == 0)
            {
                stack.Children.Add(Empty("Всё в порядке — важных обновлений и ошибок устройств не найдено."));
            }
            else
            {
                // Up to three automatic findings (rows without checkboxes) and then up to two
                // device problems are listed. The rows use IsAutomaticFinding, while the confirmed
                // count above uses DriverPermits713.Confirmed.
                foreach (var finding in result.Findings.Where(IsAutomaticFinding).Take(3)) stack.Children.Add(FindingRow(finding, false));
                foreach (var problem in result.Problems.Take(2)) stack.Children.Add(SimpleAlert("Проблема устройства", problem, Red));
            }
        }

        /// <summary>
        /// The updates page is drawn entirely by ShowDriverUpdates.
        /// </summary>
        void ShowUpdates()
        {
            ShowDriverUpdates();
        }

        /// <summary>
        /// Lays out a two-row grid: an auto-height toolbar with the selection buttons on top, and a
        /// star-height scrolling list that takes the remaining space.
        /// </summary>
        void ShowUpdatesLegacy()
        {
            contentHost.Children.Clear();
            // findingChecks holds pairs whose Item1 is checked by the select-all button. It is
            // emptied so that pairs left over from a previous render are not touched.
            findingChecks.Clear();
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var toolbar = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toolbar.Children.Add(new TextBlock { Text = "ДИНАМИЧЕСКАЯ АВТОУСТАНОВКА  •  обязательные, рекомендуемые и необязательные драйверы", Foreground = B(Cyan), VerticalAlignment = VerticalAlignment.Center, FontSize = 12, FontWeight = FontWeights.SemiBold });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            var selectAll = SecondaryButton("Выбрать всё", Cyan);
            selectAll.Margin = new Thickness(0, 0, 8, 0);
            // Select all only sets IsChecked; nothing is installed until one of the install
            // buttons is pressed.
            selectAll.Click += (_, __) => { foreach (var pair in findingChecks) pair.Item1.IsChecked = true; };
            var install = PrimaryButton("Установить выбранные");
            install.Margin = new Thickness(0, 0, 8, 0);
            install.Click += InstallSelected;
            var all = SecondaryButton("Установить всё официальное", Green); all.Click += InstallAllOfficial;
            buttons.Children.Add(selectAll); buttons.Children.Add(install); buttons.Children.Add(all);
            Grid.SetColumn(buttons, 1); toolbar.Children.Add(buttons);
            grid.Children.Add(toolbar);

            var scroll = Scroll();
            var stack = new StackPanel();
            scroll.Content = stack;
            Grid.SetRow(scroll, 1);
            grid.Children.Add(scroll);

            if (result == null) stack.Children.Add(Empty("Дождитесь завершения сканирования."));
            else
            {
                var automatic = result.Findings.Where(IsAutomaticFinding).ToList();
                // Everything that is not automatic counts as unavailable. For example, 10 findings
                // with 7 automatic leave 3 unavailable.
                var unavailable = result.Findings.Count - automatic.Count;
                // A finding that is both optional in severity and in auto_resolve mode is still
                // counted once.
                var optional = automatic.Count(x => x.Severity == "Необязательно" || x.AutomationMode == "auto_resolve");
                stack.Children.Add(SimpleAlert("Pulse AutoRoute 7.12", automatic.Count + " действий внутри приложения · необязательных и справочных: " + optional + ". Компоненты устанавливаются по точному официальному WinGet ID только после выбора.", Green));
                if (automatic.Count == 0)
                {
                    stack.Children.Add(Empty("Официальные каналы сообщают, что новых совместимых драйверов сейчас нет. Повторная проверка выполняется при следующем сканировании."));
                }
                else
                {
                    // Passing true gives each row a selection control, which the install buttons
                    // read back through findingChecks.
                    foreach (var finding in automatic) stack.Children.Add(FindingRow(finding, true));
                }
                // The notice appears only when at least one finding was filtered out, such as a
                // BIOS entry.
                if (unavailable > 0) stack.Children.Add(SimpleAlert("Недоступно для автоустановки: " + unavailable, "BIOS и страницы без совместимого подписанного пакета не запускаются автоматически. Они не мешают поиску официального драйвера по Hardware ID.", Muted));
            }
            // The grid is attached only after it is filled, so the page appears complete in a
            // single step.
            contentHost.Children.Add(grid);
        }

        /// <summary>
        /// A finding qualifies only when it is not null, its Kind is not BIOS, and its
        /// AutomationMode is one of five exact strings. A null or unknown mode returns false, so
        /// such findings never reach the install lists.
        /// </summary>
        static bool IsAutomaticFinding(Finding finding)
        {
            if (finding == null || finding.Kind == "BIOS") return false;
            return finding.AutomationMode == "windows_update" || finding.AutomationMode == "oem_agent" || finding.AutomationMode == "verified_package" || finding.AutomationMode == "auto_resolve" || finding.AutomationMode == "winget_package";
        }

        /// <summary>
        /// An async void click handler. It does nothing before a scan, and otherwise sends every
        /// automatic finding, with no checkbox selection involved.
        /// </summary>
        async void InstallAllOfficial(object sender, RoutedEventArgs e)
        {
            if (result == null) return;
            var automatic = result.Findings.Where(IsAutomaticFinding).ToList();
            if (automatic.Count == 0)
            {
                MessageBox.Show("Новых позиций из официальных каналов сейчас нет. Приложение выполнит повторную проверку при следующем сканировании.", "ElbeVio", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The whole list goes through the one driver pipeline as a queued selection: it asks
            // for confirmation, creates the restore point before managed changes and shows the
            // per-item result.
            await RunDriverSelection((Button)sender, automatic);
        }

        /// <summary>
        /// Draws the device page: general info and equipment first, then device problems reported
        /// by Windows, then installed driver records.
        /// </summary>
        void ShowDevices()
        {
            contentHost.Children.Clear();
            var scroll = Scroll();
            var stack = new StackPanel();
            scroll.Content = stack;
            contentHost.Children.Add(scroll);

            stack.Children.Add(InfoGrid());
            AddEquipment(stack); stack.Children.Add(SectionTitle("Диагностика устройств", "Windows сообщает о сбоях запуска и отсутствующих драйверах"));
            // The three cases are mutually exclusive: no scan yet, a scan with no problems, or one
            // red alert per problem string.
            if (result == null) stack.Children.Add(Empty("Сведения собираются…"));
            else if (result.Problems.Count == 0) stack.Children.Add(Empty("Все обнаруженные устройства работают нормально."));
            else foreach (var problem in result.Problems) stack.Children.Add(SimpleAlert("Требует внимания", problem, Red));

            if (result != null)
            {
                stack.Children.Add(SectionTitle("Ключевые драйверы", "Установленные версии основных компонентов"));
                // The early return ends the page when there are no driver records; since this is
                // the last section, nothing else is skipped.
                if (result.DriverRecords.Count == 0) { stack.Children.Add(Empty("Список драйверов недоступен без дополнительных прав.")); return; }
                // A blank PublicId shows a fixed placeholder label, and an unsigned record reads
                // as having no signature data rather than being unsigned.
                foreach (var d in result.DriverRecords)
                    stack.Children.Add(SimpleAlert(string.IsNullOrWhiteSpace(d.PublicId) ? "DRV-PENDING" : d.PublicId, d.DeviceName + " — " + d.Version + " (" + d.Provider + ", " + (d.IsSigned ? "подписан" : "нет данных о подписи") + ")", Cyan));
            }
        }

        /// <summary>
        /// The protection page does not depend on the scan result, so it shows the same four tools
        /// whether or not a scan has finished.
        /// </summary>
        void ShowProtection()
        {
            contentHost.Children.Clear();
            var stack = new StackPanel();
            var scroll = Scroll();
            scroll.Content = stack;
            contentHost.Children.Add(scroll);
            stack.Children.Add(SectionTitle("Защита перед изменениями", "Инструменты отката и восстановления системы"));
            stack.Children.Add(ActionCard("Создать точку восстановления", "Сохранит состояние системных файлов и реестра перед установкой.", "Создать", Green, delegate { CreateRestorePoint(); }));
            // Backup and export are awaited inside async delegates, so the page stays responsive
            // while they run.
            stack.Children.Add(ActionCard("Резервная копия драйверов", "Экспортирует установленные сторонние драйверы в папку Документы\\GarsaTor.", "Сохранить", Cyan, async delegate { await BackupDrivers(); }));
            stack.Children.Add(ActionCard("Экспорт отчёта", "Создаст понятный текстовый отчёт о системе, обновлениях и ошибках устройств.", "Экспорт", Amber, async delegate { await ExportReport(); }));
            stack.Children.Add(ActionCard("Журнал действий", "Открывает локальный журнал. В нём нет серийных номеров и личных данных.", "Открыть", Accent, delegate { OpenLog(); }));
            stack.Children.Add(SimpleAlert("Важно", "Обновления BIOS устанавливаются отдельно: ноутбук должен быть подключён к зарядке, а процесс нельзя прерывать.", Amber));
        }

        /// <summary>
        /// Each recommendation is checked on its own, so several can appear together, and the last
        /// two are shown after every scan.
        /// </summary>
        void ShowRecommendations()
        {
            contentHost.Children.Clear();
            var stack = new StackPanel();
            var scroll = Scroll();
            scroll.Content = stack;
            contentHost.Children.Add(scroll);
            stack.Children.Add(SectionTitle("Умные рекомендации", "Советы сформированы из фактического состояния компьютера"));
            // Before a scan only the placeholder is shown, because every check below reads result.
            if (result == null) { stack.Children.Add(Empty("Рекомендации появятся после сканирования.")); return; }
            if (result.ProblemDevices > 0) stack.Children.Add(SimpleAlert("Сначала устраните ошибки устройств", "Не устанавливайте случайные драйвер-паки. Используйте Windows Update или пакет производителя ноутбука.", Red));
            if (result.Findings.Any(x => x.Kind == "BIOS")) stack.Children.Add(SimpleAlert("Доступно обновление BIOS", "Сохраните работу, подключите зарядку и устанавливайте BIOS отдельно от остальных обновлений.", Amber));
            // Matches the Source text "Windows Update" exactly, which is separate from the
            // windows_update automation mode used by IsAutomaticFinding.
            if (result.Findings.Any(x => x.Source == "Windows Update")) stack.Children.Add(SimpleAlert("Есть проверенные обновления Microsoft", "Для них можно использовать автоматическую установку ElbeVio с точкой восстановления.", Cyan));
            stack.Children.Add(SimpleAlert("Правильный порядок", "1. Точка восстановления  2. Чипсет и системные драйверы  3. Сеть и звук  4. Графика  5. BIOS отдельно.", Green));
            stack.Children.Add(SimpleAlert("Не гонитесь за номером версии", "Новый универсальный драйвер не всегда лучше OEM-пакета. ElbeVio учитывает источник и совместимость.", Accent));
        }
    }
}
