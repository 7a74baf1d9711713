/*
 * Gathers a one-shot health snapshot of a Windows PC, deletes old temp files, sends recent chat
 * history to a remote assistant, styles buttons and keeps a local action log.
 * AdvancedAnalyzer.Analyze passes one AdvancedSnapshot through a fixed chain of readers that query
 * the event log, WMI, the registry, drives and the network, each appending recommendations, before
 * Score merges Care's items. SystemInspector runs the analysis and SafeCleaner.CleanDirectory on
 * the thread pool. ReadCleanup and CleanUserTemp use the same temp folder and two-day cutoff.
 * PulseAi.LastMode is static state shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using ElbeVioCore;

namespace GarsaTor
{
    public static class PremiumTheme
    {
        /// <summary>
        /// Parses the color string through ColorConverter and wraps it in a new brush on each call;
        /// a string the converter cannot read throws instead of falling back.
        /// </summary>
        public static SolidColorBrush Brush(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Stores an implicit Button style under the key typeof(Button), so every Button below root
        /// that has no explicit Style picks it up.
        /// </summary>
        public static void Apply(FrameworkElement root)
        {
            Style s = new Style(typeof(Button));
            ControlTemplate t = new ControlTemplate(typeof(Button));

            // The replacement template is a rounded Border whose fill and edge come from the
            // button's own Background, BorderBrush and BorderThickness through TemplatedParent
            // bindings, so setters or local values on a button still show.
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetBinding(ContentPresenter.HorizontalAlignmentProperty, new Binding("HorizontalContentAlignment") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            // The button's Padding becomes the presenter's margin, giving the content its inner
            // spacing.
            content.SetBinding(ContentPresenter.MarginProperty, new Binding("Padding") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            border.AppendChild(content);
            t.VisualTree = border;

            s.Setters.Add(new Setter(Button.TemplateProperty, t));
            s.Setters.Add(new Setter(Button.PaddingProperty, new Thickness(17, 10, 17, 10)));
            s.Setters.Add(new Setter(Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            s.Setters.Add(new Setter(Button.FontSizeProperty, 13.0));
            s.Setters.Add(new Setter(Button.ForegroundProperty, Brush("#F3EDF9")));
            s.Setters.Add(new Setter(Button.BackgroundProperty, Brush("#302A3D")));
            s.Setters.Add(new Setter(Button.BorderThicknessProperty, new Thickness(0)));
            s.Setters.Add(new Setter(Button.CursorProperty, System.Windows.Input.Cursors.Hand));
            // Replacing the template drops the default chrome's hover and disabled visuals, so
            // these triggers signal both states by lowering Opacity instead.
            Trigger hover = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Button.OpacityProperty, 0.82));
            s.Triggers.Add(hover);
            // When both triggers apply, this one comes later in the collection and its opacity
            // wins.
            Trigger disabled = new Trigger { Property = Button.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(Button.OpacityProperty, 0.45));
            s.Triggers.Add(disabled);

            root.Resources[typeof(Button)] = s;
            // Runs after the Button style is stored and receives the same resource dictionary.
            ModernUi713.Controls(root.Resources);
        }
    }

    public static class PulseAi
    {
        /// <summary>
        /// Static and shared by all callers; it holds the mode from the most recent successful
        /// answer, so concurrent requests overwrite each other.
        /// </summary>
        public static string LastMode = "knowledge";

        /// <summary>
        /// Runs the whole exchange on the thread pool, so failures surface as a faulted task:
        /// InvalidOperationException for network errors, other exceptions as thrown. Every history
        /// entry must contain "role" and "content" keys with non-null content, or the message
        /// projection throws.
        /// </summary>
        public static System.Threading.Tasks.Task<string> Ask(List<Dictionary<string, string>> history, Dictionary<string, object> health = null)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                // Runs before anything is journalled or sent.
                GameBoost713.RequireFeature("ai_analysis");
                Journal714.Record("ai.request", "started", "Запрошен разбор Pulse AI", new Dictionary<string, object> {
                    { "context_included", health != null }
                });
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://service.example/api/v1/assistant/chat");
                req.UserAgent = "ElbeVio/" + LicenseClient.AppVersion;
                // Redirects are not followed. Both timeouts are 65 seconds, one for getting the
                // response and one for each stream read or write.
                req.AllowAutoRedirect = false;
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 65000;
                req.ReadWriteTimeout = 65000;
                req.Headers[HttpRequestHeader.Authorization] = "Bearer " + LicenseClient.Token;
                JavaScriptSerializer json = new JavaScriptSerializer();
                // Only the last six entries are sent, each content cut to 2500 characters. With 10
                // entries, Skip(Math.Max(0, 4)) keeps entries 4 to 9; with 3 entries, Skip(0)
                // keeps all. The include_history flag simply mirrors whether health data was
                // passed.
                byte[] data = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> {
                    { "device_hash", LicenseClient.DeviceHash() },
                    { "health", health },
                    { "include_history", health != null },
                    { "messages", history.Skip(Math.Max(0, history.Count - 6)).Select(m => new Dictionary<string, string> {
                        { "role", m["role"] },
                        { "content", (m["content"].Length > 2500 ? m["content"].Substring(0, 2500) : m["content"]) }
                    }).ToArray() }
                }));
                try
                {
                    using (Stream st = req.GetRequestStream()) st.Write(data, 0, data.Length);
                    using (WebResponse resp = req.GetResponse())
                    using (StreamReader r = new StreamReader(resp.GetResponseStream()))
                    {
                        // The reply must contain "mode" and "answer"; a missing key throws
                        // KeyNotFoundException outside the WebException handler. LastMode is
                        // updated before the answer is returned.
                        Dictionary<string, object> result = json.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                        LastMode = Convert.ToString(result["mode"]);
                        Journal714.Record("ai.answer", "completed", "Ответ помощника: " + LastMode, new Dictionary<string, object> {
                            { "request_id", result.ContainsKey("request_id") ? result["request_id"] : null },
                            { "mode", LastMode }
                        });
                        return Convert.ToString(result["answer"]);
                    }
                }
                catch (WebException ex)
                {
                    Journal714.Record("ai.failed", "failed", "Ответ ИИ не получен", new Dictionary<string, object> {
                        { "error", ex.Status.ToString() }
                    });
                    // A WebException without a response, such as a DNS failure or timeout, gets
                    // the fixed connectivity message; one carrying an HTTP error response falls
                    // through to read the server's body.
                    if (ex.Response == null) throw new InvalidOperationException("Нет связи с ElbeVio. Проверьте подключение и повторите.");
                    string message = "Помощник временно недоступен. Повторите позже или откройте чат со специалистом.";
                    using (WebResponse resp = ex.Response)
                    using (StreamReader r = new StreamReader(resp.GetResponseStream()))
                    {
                        // The error body is optional JSON; if it does not parse or lacks
                        // "message", the generic text set above is kept.
                        try
                        {
                            Dictionary<string, object> result = json.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                            if (result.ContainsKey("message")) message = Convert.ToString(result["message"]);
                        }
                        catch { }
                    }
                    throw new InvalidOperationException(message);
                }
            });
        }

        public static void Stop()
        {
        }
    }

    /// <summary>
    /// Mutable result of one analysis run; each reader writes only its own fields.
    /// </summary>
    public sealed class AdvancedSnapshot
    {
        public int CriticalEvents, ErrorEvents, WarningEvents;
        public double CpuTemperature, CpuLoadPercent, GpuLoadPercent;
        public double MemoryUsedPercent, DiskActivePercent;
        /// <summary>
        /// Defaults read as no data: 100% free disk, latency -1 meaning the server was not reached,
        /// and "Unknown" disk health that the disk warning skips.
        /// </summary>
        public int DiskFreePercent = 100, CleanupFiles, StartupItems;
        public long CleanupBytes = 0, NetworkLatencyMs = -1;
        public bool PendingRestart;
        public string DiskHealth = "Unknown", DefenderState = "Unknown";
        public string GraphicsState = "Не проверено", GraphicsDriver = "—", NvidiaServiceState = "не применяется";
        public int UnsignedDriverCount, AutomaticServicesStopped;
        public CareInsightsSnapshot75 Care = new CareInsightsSnapshot75();
        public List<string> Recommendations = new List<string>();
        /// <summary>
        /// Stays null until Score runs; HealthText then renders 73 as "73 / 100".
        /// </summary>
        public int? HealthScore;
        /// <summary>Source and text of the first ten error events read (System, then Application, each newest first).</summary>
        public List<string> ErrorMessages = new List<string>();
        /// <summary>The folder whose old files CleanupFiles and CleanupBytes count.</summary>
        public string CleanupPath;
        public string HealthText { get { return HealthScore == null ? "Нет данных" : HealthScore + " / 100"; } }
    }

    public static class AdvancedAnalyzer
    {
        public static AdvancedSnapshot Analyze()
        {
            AdvancedSnapshot r = new AdvancedSnapshot();
            // Each reader catches its own failures and leaves its default values, so one failed
            // check does not stop the rest. Score must run last, because it merges Care's
            // recommendations and the fallback depends on the final count.
            ReadEvents(r); ReadTemperature(r); ReadPerformance(r); ReadGraphics(r); ReadServices(r); ReadDisks(r); ReadStartup(r);
            // The Care instance created by the field initializer is replaced here with the result
            // of CareInsights75.Analyze.
            ReadRestart(r); ReadCleanup(r); ReadNetwork(r); ReadDefender(r); r.Care = CareInsights75.Analyze(); Score(r);
            return r;
        }

        /// <summary>
        /// Walks each log from the newest entry backwards and stops at the first entry older than
        /// three days or after 1200 entries per log, whichever comes first. A log that cannot be
        /// opened adds nothing and the other log is still read.
        /// </summary>
        static void ReadEvents(AdvancedSnapshot r)
        {
            DateTime start = DateTime.Now.AddDays(-3);
            foreach (string log in new[] { "System", "Application" })
            {
                try
                {
                    using (EventLog l = new EventLog(log))
                    {
                        int examined = 0;
                        for (int i = l.Entries.Count - 1; i >= 0 && examined < 1200; i--, examined++)
                        {
                            EventLogEntry e = l.Entries[i];
                            if (e.TimeGenerated < start) break;
                            if (e.EntryType == EventLogEntryType.Error && r.ErrorMessages.Count < 10) r.ErrorMessages.Add(e.Source + ": " + e.Message);
                            if (e.EntryType == EventLogEntryType.Error) r.ErrorEvents++; else if (e.EntryType == EventLogEntryType.Warning) r.WarningEvents++;
                        }
                    }
                }
                catch { }
            }
            // CriticalEvents is the error count capped at 20, so 35 errors give 20; the
            // recommendation uses the uncapped count.
            r.CriticalEvents = Math.Min(r.ErrorEvents, 20);
            if (r.ErrorEvents > 20) r.Recommendations.Add("Windows recorded many system errors during the last three days. Export a support report.");
        }

        static void ReadTemperature(AdvancedSnapshot r)
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("root\\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
                    foreach (ManagementObject o in s.Get())
                    {
                        // The ACPI zone reports tenths of a kelvin: 3132 gives 313.2 - 273.15 =
                        // 40.05 °C. Readings outside 0 to 150 °C are dropped, and the hottest zone
                        // is kept.
                        double c = Convert.ToDouble(o["CurrentTemperature"]) / 10.0 - 273.15;
                        if (c > 0 && c < 150) r.CpuTemperature = Math.Max(r.CpuTemperature, c);
                    }
            }
            catch { }
            // With no usable reading the temperature stays 0 and no temperature advice is added.
            if (r.CpuTemperature >= 90) r.Recommendations.Add("Temperature is critical. Stop heavy tasks and check the cooling system.");
            else if (r.CpuTemperature >= 80) r.Recommendations.Add("Temperature is high. Clean ventilation and check fan operation.");
        }

        static void ReadPerformance(AdvancedSnapshot r)
        {
            try
            {
                // Each counter has its own try, so one failing WMI class does not clear the
                // others. Only the first row is used and values are clamped to 0 to 100.
                using (ManagementObjectSearcher cpu = new ManagementObjectSearcher("SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'"))
                    foreach (ManagementObject o in cpu.Get()) { r.CpuLoadPercent = Math.Min(100, Math.Max(0, Convert.ToDouble(o["PercentProcessorTime"]))); break; }
            }
            catch { }
            try
            {
                using (ManagementObjectSearcher mem = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize,FreePhysicalMemory FROM Win32_OperatingSystem"))
                    foreach (ManagementObject o in mem.Get())
                    {
                        double total = Convert.ToDouble(o["TotalVisibleMemorySize"]), free = Convert.ToDouble(o["FreePhysicalMemory"]);
                        // Both values are in kilobytes: 16,000,000 total and 4,000,000 free give
                        // 75%.
                        if (total > 0) r.MemoryUsedPercent = Math.Min(100, Math.Max(0, (total - free) * 100.0 / total));
                        break;
                    }
            }
            catch { }
            try
            {
                using (ManagementObjectSearcher disk = new ManagementObjectSearcher("SELECT PercentDiskTime FROM Win32_PerfFormattedData_PerfDisk_LogicalDisk WHERE Name='_Total'"))
                    foreach (ManagementObject o in disk.Get()) { r.DiskActivePercent = Math.Min(100, Math.Max(0, Convert.ToDouble(o["PercentDiskTime"]))); break; }
            }
            catch { }
            try
            {
                double gpu = 0;
                // Sums utilization across all 3D engine instances and clamps the total, so two
                // engines at 60 and 55 report 100.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("root\\CIMV2", "SELECT Name,UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine"))
                    foreach (ManagementObject o in s.Get())
                    {
                        string n = Convert.ToString(o["Name"]);
                        if (n.IndexOf("engtype_3D", StringComparison.OrdinalIgnoreCase) >= 0) gpu += Convert.ToDouble(o["UtilizationPercentage"]);
                    }
                r.GpuLoadPercent = Math.Min(100, Math.Max(0, gpu));
            }
            catch { }
            if (r.MemoryUsedPercent >= 90) r.Recommendations.Add("Использование оперативной памяти превышает 90%. Закройте тяжёлые приложения и проверьте автозагрузку.");
            if (r.DiskActivePercent >= 95) r.Recommendations.Add("Диск почти полностью занят операциями. Проверьте фоновые обновления и состояние накопителя.");
        }


        static void ReadDisks(AdvancedSnapshot r)
        {
            try
            {
                int freePercent = 100;
                // Keeps the lowest free percentage among ready fixed drives, using integer
                // division: 45 GB free of 500 GB gives 9, which triggers the low-space advice.
                // With no such drive it stays 100.
                foreach (DriveInfo d in DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Fixed))
                {
                    int p = d.TotalSize > 0 ? (int)(d.AvailableFreeSpace * 100L / d.TotalSize) : 100;
                    freePercent = Math.Min(freePercent, p);
                }
                r.DiskFreePercent = freePercent;
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Status FROM Win32_DiskDrive"))
                {
                    List<string> states = new List<string>();
                    foreach (ManagementObject o in s.Get()) states.Add(Convert.ToString(o["Status"]));
                    // All returns true for an empty list, so a machine reporting no disk drives is
                    // recorded as "OK"; otherwise every status is listed.
                    r.DiskHealth = states.All(x => string.Equals(x, "OK", StringComparison.OrdinalIgnoreCase)) ? "OK" : string.Join(", ", states);
                }
            }
            catch { }
            if (r.DiskFreePercent < 10) r.Recommendations.Add("Less than 10% free disk space remains. Run safe cleanup.");
            if (!string.Equals(r.DiskHealth, "OK", StringComparison.OrdinalIgnoreCase) && r.DiskHealth != "Unknown") r.Recommendations.Add("A drive reports a warning. Back up important files and check SMART with the manufacturer tool.");
        }

        /// <summary>
        /// One try covers the whole method: any failure replaces GraphicsState with the exception
        /// message and keeps whatever the other fields and the unsigned count had reached.
        /// </summary>
        static void ReadGraphics(AdvancedSnapshot r)
        {
            try
            {
                List<string> cards = new List<string>();
                List<string> drivers = new List<string>();
                bool nvidia = false;
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name,DriverVersion,Status FROM Win32_VideoController"))
                    foreach (ManagementObject o in s.Get())
                    {
                        string name = Convert.ToString(o["Name"]);
                        cards.Add(name + " · " + Convert.ToString(o["Status"]));
                        drivers.Add(name + " " + Convert.ToString(o["DriverVersion"]));
                        if (name.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0) nvidia = true;
                    }
                r.GraphicsState = cards.Count == 0 ? "Видеокарта не определена" : string.Join("; ", cards);
                r.GraphicsDriver = drivers.Count == 0 ? "Версия драйвера не определена" : string.Join("; ", drivers);
                if (nvidia)
                {
                    // Set before the lookup so a missing service leaves this text, which contains
                    // no "Running" and therefore produces the recommendation below.
                    r.NvidiaServiceState = "служба не найдена";
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name,State,StartMode FROM Win32_Service WHERE Name='NVDisplay.ContainerLocalSystem'"))
                        foreach (ManagementObject o in s.Get())
                        {
                            r.NvidiaServiceState = Convert.ToString(o["State"]) + " · " + Convert.ToString(o["StartMode"]);
                            break;
                        }
                    if (r.NvidiaServiceState.IndexOf("Running", StringComparison.OrdinalIgnoreCase) < 0)
                        r.Recommendations.Add("Обнаружена NVIDIA, но Display Container не работает. Переустановите официальный графический драйвер через ElbeVio или NVIDIA App.");
                }
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT IsSigned FROM Win32_PnPSignedDriver"))
                    foreach (ManagementObject o in s.Get())
                        if (o["IsSigned"] != null && !Convert.ToBoolean(o["IsSigned"])) r.UnsignedDriverCount++;
                if (r.UnsignedDriverCount > 0) r.Recommendations.Add("Обнаружены неподписанные PnP-драйверы: " + r.UnsignedDriverCount + ". Проверьте их перед любым обновлением.");
            }
            catch (Exception ex)
            {
                r.GraphicsState = "Проверка графики недоступна: " + ex.Message;
            }
        }

        static void ReadServices(AdvancedSnapshot r)
        {
            try
            {
                // Counts services set to start automatically that are not running at scan time;
                // more than five adds a recommendation.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT State,StartMode FROM Win32_Service"))
                    foreach (ManagementObject o in s.Get())
                        if (string.Equals(Convert.ToString(o["StartMode"]), "Auto", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(Convert.ToString(o["State"]), "Running", StringComparison.OrdinalIgnoreCase))
                            r.AutomaticServicesStopped++;
            }
            catch { }
            if (r.AutomaticServicesStopped > 5) r.Recommendations.Add("Несколько автоматических служб Windows остановлены: " + r.AutomaticServicesStopped + ". Создайте отчёт служб для поддержки.");
        }


        static void ReadStartup(AdvancedSnapshot r)
        {
            // Adds together the value counts of the Run key under the current user and the local
            // machine; a missing or unreadable key contributes zero.
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (RegistryKey k = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                        if (k != null) r.StartupItems += k.ValueCount;
                }
                catch { }
            }
            if (r.StartupItems > 15) r.Recommendations.Add("Many applications start with Windows. Disable unused startup items in Task Manager.");
        }

        static void ReadRestart(AdvancedSnapshot r)
        {
            try
            {
                // Only the existence of this key is tested; its contents are not read.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                    r.PendingRestart = (k != null);
            }
            catch { }
            if (r.PendingRestart) r.Recommendations.Add("Windows is waiting for a restart to finish installing updates.");
        }

        static void ReadCleanup(AdvancedSnapshot r)
        {
            string temp = Path.GetTempPath(); r.CleanupPath = temp;
            DateTime cutoff = DateTime.Now.AddDays(-2);
            try
            {
                // Only counts, deleting nothing, using the same two-day cutoff as CleanUserTemp.
                // At most 50000 files are examined, and an error raised by the enumeration itself
                // ends the scan while keeping the counts made so far.
                foreach (string file in Directory.EnumerateFiles(temp, "*", SearchOption.AllDirectories).Take(50000))
                {
                    try
                    {
                        FileInfo f = new FileInfo(file);
                        if (f.LastWriteTime < cutoff) { r.CleanupBytes += f.Length; r.CleanupFiles++; }
                    }
                    catch { }
                }
            }
            catch { }
        }

        static void ReadNetwork(AdvancedSnapshot r)
        {
            try
            {
                // The measured time covers the whole request, including name lookup and connection
                // setup, not just a round trip.
                Stopwatch sw = Stopwatch.StartNew();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://service.example/api/v1/health");
                req.Method = "GET";
                req.Timeout = 5000;
                // Any failure, including an HTTP error status thrown by GetResponse, leaves
                // NetworkLatencyMs at -1, which the check below treats as unreachable.
                using (WebResponse resp = req.GetResponse()) { }
                sw.Stop();
                r.NetworkLatencyMs = sw.ElapsedMilliseconds;
            }
            catch { }
            if (r.NetworkLatencyMs < 0) r.Recommendations.Add("ElbeVio server is unreachable. Check DNS, VPN, proxy and firewall settings.");
        }

        static void ReadDefender(AdvancedSnapshot r)
        {
            try
            {
                // Lists antivirus product names registered with Security Center; an empty result
                // gives "Not detected", while a failed query leaves "Unknown".
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName,productState FROM AntiVirusProduct"))
                {
                    List<string> names = new List<string>();
                    foreach (ManagementObject o in s.Get()) names.Add(Convert.ToString(o["displayName"]));
                    r.DefenderState = names.Count == 0 ? "Not detected" : string.Join(", ", names);
                }
            }
            catch { }
        }

        static void Score(AdvancedSnapshot r)
        {
            HealthReport hs = HealthAssessment.Collect();
            r.HealthScore = hs.score;
            // Care gets the same score as the snapshot, so the two never disagree.
            if (r.Care != null) r.Care.HealthScore = hs.score;
            // Care's items are appended after the analyzer's own, and items already present are
            // skipped, so order is kept and duplicates collapse.
            if (r.Care != null)
                foreach (string item in r.Care.Recommendations)
                    if (!r.Recommendations.Contains(item)) r.Recommendations.Add(item);
            // The fallback line is added only when no reader and no Care item produced a
            // recommendation.
            if (r.Recommendations.Count == 0) r.Recommendations.Add("No important system problems were detected.");
        }
    }

    public static class SafeCleaner
    {
        public static Tuple<int, long> CleanUserTemp()
        {
            // Removes files in the user temp folder last written more than two days ago; returns
            // the count deleted and their total bytes.
            return CleanDirectory(Path.GetTempPath(), DateTime.Now.AddDays(-2));
        }

        /// <summary>
        /// Depth-first walk with an explicit stack that deletes files older than cutoff and never
        /// removes folders. Entries whose path resolves outside root and all reparse points are
        /// skipped, so links are not followed. Each failing entry or folder is skipped without
        /// stopping the walk.
        /// </summary>
        internal static Tuple<int, long> CleanDirectory(string directory, DateTime cutoff)
        {
            // Normalizing to one trailing separator makes the prefix test exact: root "C:\Temp\"
            // does not match "C:\Temp2\file".
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            int removed = 0, processed = 0;
            long bytes = 0;
            Stack<string> folders = new Stack<string>();
            folders.Push(root);
            // processed counts every entry seen, folders included, across all folders, so the walk
            // stops after 50000 entries in total rather than per folder.
            while (folders.Count > 0 && processed < 50000)
            {
                string current = folders.Pop();
                try
                {
                    // Also covers the starting folder, so a root that is itself a link is not
                    // entered.
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) continue;
                    foreach (string item in Directory.EnumerateFileSystemEntries(current))
                    {
                        if (++processed > 50000) break;
                        try
                        {
                            string full = Path.GetFullPath(item);
                            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                            FileAttributes attributes = File.GetAttributes(full);
                            if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
                            if ((attributes & FileAttributes.Directory) != 0) { folders.Push(full); continue; }
                            FileInfo info = new FileInfo(full);
                            // Files written at or after the cutoff are kept; with cutoff two days
                            // ago, a file changed yesterday stays.
                            if (info.LastWriteTime >= cutoff) continue;
                            // The size is read while the file still exists, and it is added to the
                            // total only after Delete succeeds.
                            long length = info.Length;
                            info.Delete();
                            removed++;
                            bytes += length;
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return Tuple.Create(removed, bytes);
        }
    }

    /// <summary>
    /// The optimization page's asynchronous entry points: the advanced analysis and the safe
    /// cleaner, run off the UI thread with the cleaner's two-day age rule.
    /// </summary>
    public static class SystemInspector
    {
        /// <summary>
        /// The same folder CleanUserTemp and ReadCleanup use.
        /// </summary>
        public static string DefaultTempPath { get { return Path.GetTempPath(); } }
        /// <summary>
        /// The single progress message is reported on the calling thread before the scan is queued;
        /// no further progress is reported.
        /// </summary>
        public static System.Threading.Tasks.Task<AdvancedSnapshot> AdvancedScanAsync(IProgress<string> progress) { if (progress != null) progress.Report("Анализ системы…"); return System.Threading.Tasks.Task.Run(() => AdvancedAnalyzer.Analyze()); }
        /// <summary>
        /// Only the byte total is returned; the deleted-file count is dropped. A relative path
        /// resolves against the current directory through Path.GetFullPath.
        /// </summary>
        public static System.Threading.Tasks.Task<long> CleanupAsync(string path) { return System.Threading.Tasks.Task.Run(() => SafeCleaner.CleanDirectory(path, DateTime.Now.AddDays(-2)).Item2); }
    }

    public static class HistoryStore
    {
        /// <summary>
        /// Creates the folder on every access, so both Add and Read work on a first run.
        /// </summary>
        static string FilePath
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor");
                Directory.CreateDirectory(d);
                return Path.Combine(d, "history.tsv");
            }
        }

        public static void Add(string type, string title, string result)
        {
            // The journal entry is written before the file append, and a failed append is ignored.
            Journal714.Record("history." + type, History715.State(result), title, new Dictionary<string, object> { { "result", result }, { "source", "local_history" } });
            // One line per call: sortable local timestamp, type, title and result separated by
            // tabs; Clean turns embedded tabs and line breaks into spaces so each record stays on
            // one line with four fields.
            try { File.AppendAllText(FilePath, DateTime.Now.ToString("s") + "\t" + Clean(type) + "\t" + Clean(title) + "\t" + Clean(result) + Environment.NewLine, Encoding.UTF8); }
            catch { }
        }

        /// <summary>
        /// Returns raw lines newest first, at most count of them; a missing or unreadable file
        /// gives an empty array. The whole file is read on each call.
        /// </summary>
        public static string[] Read(int count)
        {
            try
            {
                return File.Exists(FilePath) ? File.ReadAllLines(FilePath, Encoding.UTF8).Reverse().Take(count).ToArray() : new string[0];
            }
            catch { return new string[0]; }
        }

        static string Clean(string value)
        {
            // Null becomes an empty field.
            return (value ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        }
    }
}
