/*
 * Runs a full computer check in a WPF window and shows its progress as a bar, elapsed and
 * remaining time, and a growing list of result cards. When the window loads, Run registers the run
 * with the server and scans hardware and drivers. It then analyses logs and health data, syncs the
 * inventory, uploads a report and writes a local text copy. At each stage it reports status to the
 * server and to client telemetry. Heavy calls run through Task.Run, and each await resumes on the
 * window's thread so the controls can be updated. The Close button stays disabled until the run
 * either completes or fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarsaTor
{
    /// <summary>
    /// A self-contained window that starts its own run on Loaded, so the caller only needs to show
    /// it and can read Scan and Snapshot afterwards.
    /// </summary>
    public sealed class DiagnosticProgressWindow : Window
    {
        private readonly ProgressBar progress = new ProgressBar();
        private readonly TextBlock stage = new TextBlock();
        private readonly TextBlock eta = new TextBlock();
        private readonly StackPanel tests = new StackPanel();
        private readonly Button close = new Button();
        /// <summary>
        /// Starts when the window is constructed, not when it is loaded, so the elapsed time also
        /// counts any delay before the window appears.
        /// </summary>
        private readonly Stopwatch watch = Stopwatch.StartNew();
        /// <summary>
        /// Empty until the server's start call returns an id; UpdateDiagnostic uses this to skip
        /// reporting before then.
        /// </summary>
        private string diagnosticId = "";
        private string reportId = "";
        private string reportPath = "";
        /// <summary>
        /// Both results are set only by Run and stay null if the run fails before their step.
        /// </summary>
        public ScanResult Scan { get; private set; }
        public AdvancedSnapshot Snapshot { get; private set; }

        public DiagnosticProgressWindow()
        {
            Title = "ElbeVio — интерактивная диагностика";
            Width = 820; Height = 660; MinWidth = 760; MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brush("#080D18"); Foreground = Brushes.White; FontFamily = new FontFamily("Segoe UI");
            // Four rows: the header, the status block, the scrolling card list that takes all
            // remaining height, and the Close button.
            Grid root = new Grid { Margin = new Thickness(38) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Content = root;
            StackPanel header = new StackPanel();
            header.Children.Add(new TextBlock { Text = "ИНТЕРАКТИВНЫЙ ЦЕНТР ТЕСТОВ", Foreground = Brush("#96DDBB"), FontSize = 10, FontWeight = FontWeights.Bold });
            header.Children.Add(new TextBlock { Text = "Полная диагностика компьютера", FontSize = 29, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 15) });
            root.Children.Add(header);
            StackPanel statusPanel = new StackPanel();
            stage.FontSize = 17; stage.FontWeight = FontWeights.SemiBold;
            eta.Foreground = Brush("#91A4C0"); eta.Margin = new Thickness(0, 6, 0, 12);
            progress.Height = 8; progress.Maximum = 100; progress.Foreground = Brush("#6C82FF");
            statusPanel.Children.Add(stage); statusPanel.Children.Add(eta); statusPanel.Children.Add(progress);
            Grid.SetRow(statusPanel, 1); root.Children.Add(statusPanel);
            ScrollViewer sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 18, 0, 15), Content = tests };
            Grid.SetRow(sv, 2); root.Children.Add(sv);
            // Disabled at first; Run enables it on both the success and the failure path.
            close.Content = "Закрыть"; close.Height = 42; close.IsEnabled = false;
            close.Background = Brush("#263B5B"); close.Foreground = Brushes.White; close.BorderThickness = new Thickness(0);
            close.Click += (_, __) => Close();
            Grid.SetRow(close, 3); root.Children.Add(close);
            // Hooking Loaded rather than calling Run here means the work starts only once the
            // window is shown.
            Loaded += Run;
        }

        private async void Run(object sender, RoutedEventArgs e)
        {
            // Returns an action handle that is passed to every later ActionUpdate call so all
            // telemetry updates refer to this one run.
            string action = ClientTelemetry.Action("diagnostic.full", "Полная диагностика компьютера", "created", 0, "Подготовка", 60, new Dictionary<string, object>());
            // If any step throws, the catch marks the stage failed at 100%, adds a red card with
            // the message, reports failure, and enables Close with a red background.
            try
            {
                Dictionary<string, object> started = await Task.Run(() => LicenseClient.ApiPost("/diagnostics/start", new Dictionary<string, object> { { "device_hash", LicenseClient.DeviceHash() }, { "run_type", "full" } }));
                // After this line diagnosticId is set, so the UpdateDiagnostic calls that follow
                // are actually sent.
                diagnosticId = Convert.ToString(started["diagnostic_id"]); Add("Подключение к Operations Center", "Готово · " + diagnosticId, true);
                Set("Оборудование и драйверы", 12, 55); UpdateDiagnostic("running", 12, "Оборудование и драйверы", 55);
                // The await resumes on the UI thread, so Add can touch the card panel directly
                // after the background scan.
                Scan = await Task.Run(() => SystemScanner.Scan()); Add("Оборудование", Scan.Manufacturer + " " + Scan.Model + " · драйверов: " + Scan.DriverRecords.Count, true);
                Set("Журналы Windows, память и температура", 36, 38); UpdateDiagnostic("running", 36, "Журналы Windows, память и температура", 38);
                // The events card is green only when there are fewer than 25 error events, for
                // example 24 passes and 25 turns red.
                Snapshot = await Task.Run(() => AdvancedAnalyzer.Analyze()); Add("События Windows", "Ошибок: " + Snapshot.ErrorEvents + " · предупреждений: " + Snapshot.WarningEvents, Snapshot.ErrorEvents < 25);
                Add("Производительность", "CPU " + Math.Round(Snapshot.CpuLoadPercent) + "% · RAM " + Math.Round(Snapshot.MemoryUsedPercent) + "% · GPU " + Math.Round(Snapshot.GpuLoadPercent) + "%", true);
                // The drive card is green only when DiskHealth is exactly "OK".
                Set("SMART/NVMe, батарея, стабильность и задержки", 61, 22); Add("Накопители", Snapshot.DiskHealth + " · свободно минимум " + Snapshot.DiskFreePercent + "%", Snapshot.DiskHealth == "OK");
                // A single disk with a predicted failure is enough to mark the forecast card red.
                Add("SMART/NVMe прогноз", Snapshot.Care.Forecast, !Snapshot.Care.Disks.Any(x => x.FailurePredicted));
                Add("Батарея", Snapshot.Care.BatterySummary(), Snapshot.Care.BatteryWearPercent < 35 || Snapshot.Care.BatteryWearPercent < 0);
                // Stable means no blue screens and fewer than two unexpected shutdowns, so one
                // shutdown still passes and two fail.
                Add("Стабильность 7 дней", Snapshot.Care.StabilitySummary(), Snapshot.Care.BlueScreens == 0 && Snapshot.Care.UnexpectedShutdowns < 2);
                Add("Задержки", Snapshot.Care.LatencySummary(), Snapshot.Care.AudioDeviceErrors == 0);
                // The antivirus card is always shown green, whatever state text it carries.
                Add("Антивирус", Snapshot.DefenderState, true);
                // The inventory sync runs only after both Scan and Snapshot exist, because it
                // needs the two of them.
                Set("Синхронизация драйверов и создание отчёта", 78, 12); await Task.Run(() => CloudSync.SyncInventory(Scan, Snapshot));
                Dictionary<string, object> report = await Task.Run(() => LicenseClient.ApiPost("/reports", new Dictionary<string, object>
                {
                    { "device_hash", LicenseClient.DeviceHash() }, { "consent_version", "7.11-care-insights" },
                    { "report", new Dictionary<string, object> { { "diagnostic_id", diagnosticId }, { "manufacturer", Scan.Manufacturer }, { "model", Scan.Model }, { "windows", Scan.Windows }, { "health_score", Snapshot.HealthScore }, { "errors", Snapshot.ErrorEvents }, { "disk_health", Snapshot.DiskHealth }, { "driver_count", Scan.DriverRecords.Count }, { "problem_count", Scan.ProblemDevices }, { "care75", Snapshot.Care.ToDictionary() }, { "recommendations", Snapshot.Recommendations.ToArray() }, { "technical_710", TechnicalReport710.Collect() } } }
                }));
                // If the response has no report_id the id becomes empty, and SaveLocalReport then
                // names the file with REPORT-PENDING.
                reportId = Convert.ToString(report.ContainsKey("report_id") ? report["report_id"] : ""); Add("REPORT-ID", reportId + " · карта здоровья и все тесты сохранены в админке", true);
                reportPath = SaveLocalReport(); Add("Локальная копия отчёта", reportPath, true);
                var result = new Dictionary<string, object> { { "report_id", reportId }, { "report_path", reportPath }, { "health_score", Snapshot.HealthScore }, { "drivers", Scan.DriverRecords.Count }, { "problems", Scan.ProblemDevices }, { "errors", Snapshot.ErrorEvents } };
                // The same result dictionary goes to the server's diagnostic record and to
                // telemetry, so the two carry matching figures.
                Set("Диагностика завершена · " + reportId, 100, 0); UpdateDiagnostic("completed", 100, "Готово · " + reportId, 0, result); ClientTelemetry.ActionUpdate(action, "diagnostic.full", "Полная диагностика компьютера", "completed", 100, "Готово · " + reportId, 0, result);
                HistoryStore.Add("diagnostic", diagnosticId + " · " + reportId, "completed; path=" + reportPath);
                // The report id is added to the button text, and the button turns green to show
                // success.
                close.Content = "Закрыть · " + reportId; close.IsEnabled = true; close.Background = Brush("#35A879");
            }
            catch (Exception ex) { Set("Диагностика завершилась ошибкой", 100, 0); Add("Ошибка", ex.Message, false); UpdateDiagnostic("failed", 100, "Ошибка", 0, null, ex.Message); ClientTelemetry.ActionUpdate(action, "diagnostic.full", "Полная диагностика компьютера", "failed", 100, "Ошибка", 0, null, ex.Message); close.IsEnabled = true; close.Background = Brush("#7A3343"); }
        }

        private string SaveLocalReport()
        {
            // Personal resolves to the user's Documents folder; CreateDirectory does nothing when
            // the folder already exists.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GarsaTor"); Directory.CreateDirectory(root);
            // For example, report id R-42 gives Diagnostic-R-42.txt in the GarsaTor folder
            // under Documents; saving again with the same id overwrites the file.
            string idPart = string.IsNullOrWhiteSpace(reportId) ? "REPORT-PENDING" : reportId; string path = Path.Combine(root, "Diagnostic-" + idPart + ".txt"); StringBuilder sb = new StringBuilder();
            sb.AppendLine("ELBEVIO 7.12 — DIAGNOSTIC REPORT"); sb.AppendLine("REPORT-ID: " + idPart); sb.AppendLine("DIAGNOSTIC-ID: " + diagnosticId); sb.AppendLine("DEVICE-ID: " + LicenseClient.DeviceHash().ToUpperInvariant()); sb.AppendLine("Создан: " + DateTime.Now);
            // The null checks let the file be written even when a scan step never ran.
            if (Scan != null) { sb.AppendLine("Компьютер: " + Scan.Manufacturer + " " + Scan.Model); sb.AppendLine("Windows: " + Scan.Windows); sb.AppendLine("Драйверов: " + Scan.DriverRecords.Count); sb.AppendLine("Проблем: " + Scan.ProblemDevices); }
            if (Snapshot != null) {
                sb.AppendLine("Здоровье: " + Snapshot.HealthText); sb.AppendLine("Ошибки Windows: " + Snapshot.ErrorEvents); sb.AppendLine("Диски: " + Snapshot.DiskHealth); sb.AppendLine("CPU: " + Math.Round(Snapshot.CpuLoadPercent) + "% · RAM: " + Math.Round(Snapshot.MemoryUsedPercent) + "% · GPU: " + Math.Round(Snapshot.GpuLoadPercent) + "%");
                if (Snapshot.Care != null) { sb.AppendLine("Прогноз: " + Snapshot.Care.Forecast); sb.AppendLine("Батарея: " + Snapshot.Care.BatterySummary()); sb.AppendLine("Стабильность: " + Snapshot.Care.StabilitySummary()); sb.AppendLine("Задержки: " + Snapshot.Care.LatencySummary()); sb.AppendLine("Среды выполнения: " + Snapshot.Care.DotNetState); sb.AppendLine("Графика: " + string.Join("; ", Snapshot.Care.GraphicsAdapters)); }
            }
            // Technical data is collected again here rather than reusing the uploaded payload; the
            // serializer's limit is raised to 8 MiB (8,388,608 characters) for this large object.
            sb.AppendLine(new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 * 8 }.Serialize(TechnicalReport710.Collect()));
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8); return path;
        }
        /// <summary>
        /// For example, 65 seconds elapsed with an estimate of 55 gives "Прошло: 01:05 · осталось
        /// примерно: 00:55"; an estimate of 0 shows the saved-in-admin note instead. The mm format
        /// shows only the minutes part, so 65 minutes would display as 05.
        /// </summary>
        private void Set(string text, int value, int seconds) { stage.Text = text; progress.Value = value; eta.Text = "Прошло: " + watch.Elapsed.ToString(@"mm\:ss") + (seconds > 0 ? " · осталось примерно: " + TimeSpan.FromSeconds(seconds).ToString(@"mm\:ss") : " · результат сохранён в админке"); }
        /// <summary>
        /// Appends one result card: ok gives a green border and a check mark, and false gives a red
        /// border and an exclamation mark.
        /// </summary>
        private void Add(string title, string body, bool ok)
        {
            Border b = new Border { Background = Brush("#101A2B"), BorderBrush = Brush(ok ? "#285C55" : "#6E3040"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(13), Padding = new Thickness(15), Margin = new Thickness(0, 0, 0, 9) };
            StackPanel panel = new StackPanel(); panel.Children.Add(new TextBlock { Text = (ok ? "✓  " : "!  ") + title, FontWeight = FontWeights.SemiBold, Foreground = Brush(ok ? "#49D7AF" : "#FF8195") }); panel.Children.Add(new TextBlock { Text = body, Foreground = Brush("#9AAAC2"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) }); b.Child = panel; tests.Children.Add(b);
        }
        /// <summary>
        /// Sends stage progress to the server on the calling thread, unlike the awaited calls in
        /// Run, and swallows any exception so a failed status update never stops the run.
        /// </summary>
        private void UpdateDiagnostic(string statusValue, int value, string stageValue, int seconds, Dictionary<string, object> result = null, string error = "")
        {
            // Returns without sending anything when no server id has been received yet, which
            // includes a failure of the start call itself.
            if (string.IsNullOrWhiteSpace(diagnosticId)) return;
            // A null result is sent as an empty object and a null error as an empty string, so the
            // payload always has every key.
            try { LicenseClient.ApiPost("/diagnostics/update", new Dictionary<string, object> { { "diagnostic_id", diagnosticId }, { "status", statusValue }, { "progress", value }, { "stage", stageValue }, { "eta_seconds", seconds }, { "result", result ?? new Dictionary<string, object>() }, { "error", error ?? "" } }); }
            catch { }
        }
        /// <summary>
        /// Builds a new brush from a colour string such as "#080D18" on every call.
        /// </summary>
        private static SolidColorBrush Brush(string value) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); }
    }
}
