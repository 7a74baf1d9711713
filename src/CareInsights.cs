/*
 * Gathers a one-shot health picture of a Windows machine and compares maintenance runs.
 * CareInsights75.Analyze creates one snapshot and passes it through a fixed chain of readers that
 * query WMI, ping, event logs and the registry. Each reader fills its own fields and appends
 * advice to the shared Recommendations list. Score runs last because it reads those fields and
 * adds a fallback note only when the list is still empty. Most queries sit in an empty catch, so
 * an unavailable source leaves defaults instead of stopping the chain. CareBenchmark75 stores a
 * few AdvancedSnapshot values as JSON and later reports the before/after differences.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarsaTor
{
    public static class CareInsights75
    {
        /// <summary>
        /// Returns a snapshot even when every source failed; callers then see the placeholder disk
        /// and whatever advice Score adds.
        /// </summary>
        public static CareInsightsSnapshot75 Analyze()
        {
            var s = new CareInsightsSnapshot75();
            ReadDisks(s); ReadBattery(s); ReadStartup(s); ReadLatency(s); ReadStability(s); ReadRuntimes(s); ReadGraphics(s); Score(s);
            return s;
        }

        /// <summary>
        /// Null-safe conversion helpers: null becomes "", and a value that is null, not an integer
        /// or out of long range becomes 0 (e.g. "4.5" or "abc" give 0), so a missing value cannot
        /// be told from a real zero.
        /// </summary>
        private static string Text(object value) { return value == null ? "" : Convert.ToString(value); }
        private static long Number(object value)
        {
            long n; return value != null && long.TryParse(Convert.ToString(value), out n) ? n : 0L;
        }

        private static void ReadDisks(CareInsightsSnapshot75 r)
        {
            // One failure flag for the whole machine: the prediction rows are not matched to
            // drives, so if any row reports PredictFailure, every disk item below is marked as
            // predicted.
            bool predicted = false;
            try
            {
                // This query runs in root\WMI; when it throws, the empty catch leaves predicted
                // false.
                using (var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT PredictFailure FROM MSStorageDriver_FailurePredictStatus"))
                    foreach (ManagementObject disk in searcher.Get())
                        if (disk["PredictFailure"] != null && Convert.ToBoolean(disk["PredictFailure"])) predicted = true;
            }
            catch { }
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Model,InterfaceType,MediaType,Status FROM Win32_DiskDrive"))
                    foreach (ManagementObject disk in searcher.Get())
                    {
                        var item = new CareDiskInsight75 { Model = Text(disk["Model"]), InterfaceType = Text(disk["InterfaceType"]), MediaType = Text(disk["MediaType"]), Status = Text(disk["Status"]), FailurePredicted = predicted };
                        // ok needs an "OK" status (ignoring case) and no prediction; Forecast
                        // checks the prediction first, then ok, else falls back to the unconfirmed
                        // message.
                        bool ok = string.Equals(item.Status, "OK", StringComparison.OrdinalIgnoreCase) && !predicted;
                        item.Forecast = predicted ? "Windows сообщает о прогнозируемом отказе: срочно создайте резервную копию" : ok ? "Признаков скорого отказа в доступных SMART/WMI-данных нет" : "Состояние не подтверждено Windows; проверьте фирменной утилитой производителя";
                        r.Disks.Add(item);
                    }
            }
            catch { }
            // Guarantees at least one entry so callers can show a disk row even when the drive
            // query failed or returned nothing.
            if (r.Disks.Count == 0) r.Disks.Add(new CareDiskInsight75());
            // Failure advice takes precedence; the non-OK advice is skipped when any disk reports
            // a prediction, and a status of exactly "Unknown" does not trigger it.
            if (r.Disks.Any(x => x.FailurePredicted)) r.Recommendations.Add("Накопитель сообщил PredictFailure. Сначала сохраните важные данные, затем выполните расширенный тест производителя.");
            else if (r.Disks.Any(x => !string.Equals(x.Status, "OK", StringComparison.OrdinalIgnoreCase) && x.Status != "Unknown")) r.Recommendations.Add("Один из накопителей не имеет состояния OK. Не устанавливайте крупные обновления до резервной копии.");
        }

        private static void ReadBattery(CareInsightsSnapshot75 r)
        {
            try
            {
                // Only the first Win32_Battery row is used (break), so with two batteries the
                // charge reflects the first one.
                using (var s = new ManagementObjectSearcher("SELECT EstimatedChargeRemaining,DesignCapacity,FullChargeCapacity FROM Win32_Battery"))
                    foreach (ManagementObject b in s.Get())
                    {
                        r.BatteryPresent = true;
                        r.BatteryCharge = (int)Number(b["EstimatedChargeRemaining"]);
                        // Max merges sources: each capacity ends as the largest value reported
                        // here or by the root\WMI classes below, and zeros from missing properties
                        // never overwrite a real reading.
                        r.BatteryDesignCapacity = Math.Max(r.BatteryDesignCapacity, Number(b["DesignCapacity"]));
                        r.BatteryFullCapacity = Math.Max(r.BatteryFullCapacity, Number(b["FullChargeCapacity"]));
                        break;
                    }
            }
            catch { }
            try
            {
                using (var s = new ManagementObjectSearcher("root\\WMI", "SELECT DesignedCapacity FROM BatteryStaticData"))
                    foreach (ManagementObject b in s.Get()) r.BatteryDesignCapacity = Math.Max(r.BatteryDesignCapacity, Number(b["DesignedCapacity"]));
            }
            catch { }
            try
            {
                using (var s = new ManagementObjectSearcher("root\\WMI", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity"))
                    foreach (ManagementObject b in s.Get()) r.BatteryFullCapacity = Math.Max(r.BatteryFullCapacity, Number(b["FullChargedCapacity"]));
            }
            catch { }
            try
            {
                // Cycle count likewise keeps the largest value across rows.
                using (var s = new ManagementObjectSearcher("root\\WMI", "SELECT CycleCount FROM BatteryCycleCount"))
                    foreach (ManagementObject b in s.Get()) r.BatteryCycles = Math.Max(r.BatteryCycles, (int)Number(b["CycleCount"]));
            }
            catch { }
            // Wear needs both capacities above zero; e.g. design 50000 and full 40000 give
            // 10000*100.0/50000 = 20%. A full capacity above design would go negative and is
            // clamped to 0, and the result is capped at 100.
            if (r.BatteryDesignCapacity > 0 && r.BatteryFullCapacity > 0) r.BatteryWearPercent = Math.Max(0, Math.Min(100, (r.BatteryDesignCapacity - r.BatteryFullCapacity) * 100.0 / r.BatteryDesignCapacity));
            if (r.BatteryWearPercent >= 35) r.Recommendations.Add("Износ батареи превышает 35%. Планируйте замену, если автономность стала нестабильной.");
        }

        private static void ReadStartup(CareInsightsSnapshot75 r)
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name,Command,Location FROM Win32_StartupCommand"))
                    foreach (ManagementObject o in s.Get())
                    {
                        // Heuristic impact score starting at 12. Each listed keyword found as a
                        // substring of name plus command adds 9 (once per keyword), a command over
                        // 160 chars adds 8, "program files" adds 5 and "system32" subtracts 5. The
                        // total is then clamped to 1..100.
                        string name = Text(o["Name"]), cmd = Text(o["Command"]); string low = (name + " " + cmd).ToLowerInvariant(); int score = 12;
                        foreach (string key in new[] { "teams", "discord", "steam", "epic", "adobe", "onedrive", "dropbox", "spotify", "launcher", "update", "helper" }) if (low.Contains(key)) score += 9;
                        if (cmd.Length > 160) score += 8;
                        if (low.Contains("program files")) score += 5;
                        if (low.Contains("system32")) score -= 5;
                        score = Math.Max(1, Math.Min(100, score));
                        // Example: name "Steam" with a command under Program Files scores 12+9+5 =
                        // 26, which falls in the 25..44 middle band; 45 and above is high.
                        r.Startup.Add(new CareStartupInsight75 { Name = string.IsNullOrWhiteSpace(name) ? "Без названия" : name, Command = cmd, Location = Text(o["Location"]), ImpactScore = score, Impact = score >= 45 ? "Высокое" : score >= 25 ? "Среднее" : "Низкое" });
                    }
            }
            catch { }
            // Sorted highest score first; the advice fires only when three or more entries reach
            // the high band.
            r.Startup.Sort((a, b) => b.ImpactScore.CompareTo(a.ImpactScore));
            if (r.Startup.Count(x => x.ImpactScore >= 45) >= 3) r.Recommendations.Add("Несколько программ автозагрузки имеют высокое оценочное влияние. Отключите ненужные через Диспетчер задач.");
        }

        /// <summary>
        /// Returns the round trip in ms, or -1 on timeout (2.5 s), any non-success status or any
        /// exception; callers treat a negative value as unreachable.
        /// </summary>
        private static long Ping(string host)
        {
            try { using (var p = new Ping()) { var reply = p.Send(host, 2500); return reply.Status == IPStatus.Success ? reply.RoundtripTime : -1; } }
            catch { return -1; }
        }

        private static void ReadLatency(CareInsightsSnapshot75 r)
        {
            r.PulseLatencyMs = Ping("care-server.example");
            try
            {
                // Takes the first gateway with an address from interfaces that are up, in
                // enumeration order, so with several adapters only one gateway is measured;
                // GatewayLatencyMs is left untouched when none is found.
                var gateway = NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up)
                    .SelectMany(x => x.GetIPProperties().GatewayAddresses).FirstOrDefault(x => x.Address != null);
                if (gateway != null) r.GatewayLatencyMs = Ping(gateway.Address.ToString());
            }
            catch { }
            try
            {
                // Reads only the _Total processor instance, once; the value reflects the moment of
                // the query.
                using (var s = new ManagementObjectSearcher("SELECT PercentDPCTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'"))
                    foreach (ManagementObject o in s.Get()) { r.DpcLoadPercent = Convert.ToDouble(o["PercentDPCTime"]); break; }
            }
            catch { }
            try
            {
                // Counts every sound device and, separately, those whose Status is not "OK"
                // ignoring case; a missing status counts as an error because Text turns it into
                // "".
                using (var s = new ManagementObjectSearcher("SELECT Status FROM Win32_SoundDevice"))
                    foreach (ManagementObject o in s.Get()) { r.AudioDevices++; if (!string.Equals(Text(o["Status"]), "OK", StringComparison.OrdinalIgnoreCase)) r.AudioDeviceErrors++; }
            }
            catch { }
            try
            {
                // Times a full enumeration of the video controllers; reading each row makes the
                // elapsed time cover fetching the results, not just starting the query.
                var sw = Stopwatch.StartNew();
                using (var s = new ManagementObjectSearcher("SELECT Name,Status FROM Win32_VideoController"))
                    foreach (ManagementObject o in s.Get()) { var name = o["Name"]; }
                sw.Stop(); r.GraphicsQueryMs = sw.ElapsedMilliseconds;
            }
            catch { }
            // Each of these adds one advice line: any negative latency, DPC time of 10% or more,
            // and at least one audio error.
            if (r.PulseLatencyMs < 0) r.Recommendations.Add("Сервер Pulse не отвечает на ICMP. Проверьте DNS, VPN и межсетевой экран; HTTPS может продолжать работать.");
            if (r.DpcLoadPercent >= 10) r.Recommendations.Add("Текущая DPC-нагрузка высокая. Для точного аудио-теста повторите проверку без фоновых загрузок.");
            if (r.AudioDeviceErrors > 0) r.Recommendations.Add("Windows сообщает об ошибке аудиоустройства. Проверьте его DRV-ID и службу Windows Audio.");
        }

        private static void ReadStability(CareInsightsSnapshot75 r)
        {
            // Local-time window of the last seven days; the first older entry ends the scan of a
            // log.
            var from = DateTime.Now.AddDays(-7);
            foreach (string source in new[] { "System", "Application" })
            {
                try
                {
                    // Each log has its own try, so an unreadable log leaves its counters at zero
                    // without skipping the other one.
                    using (var log = new EventLog(source))
                    {
                        int scanned = 0;
                        // Walks from the last index backwards and stops after 5000 entries per log
                        // or at the first entry older than the window, whichever comes first.
                        for (int i = log.Entries.Count - 1; i >= 0 && scanned < 5000; i--, scanned++)
                        {
                            var e = log.Entries[i]; if (e.TimeGenerated < from) break;
                            // The low 16 bits of InstanceId give the event number matched below;
                            // e.g. 0x800003E8 & 0xFFFF = 0x3E8 = 1000, counted as an app crash.
                            long id = e.InstanceId & 0xFFFF;
                            if (source == "Application" && id == 1000) r.AppCrashes++;
                            if (source == "Application" && id == 1002) r.AppHangs++;
                            // Id 41 increments both UnexpectedShutdowns and KernelPowerEvents,
                            // while 6008 increments only the former.
                            if (source == "System" && (id == 6008 || id == 41)) r.UnexpectedShutdowns++;
                            if (source == "System" && id == 41) r.KernelPowerEvents++;
                            if (source == "System" && id == 1001) r.BlueScreens++;
                        }
                    }
                }
                catch { }
            }
            // Any blue screen or two or more unexpected shutdowns add advice here; Score uses
            // stricter thresholds for its forecast.
            if (r.BlueScreens > 0) r.Recommendations.Add("За 7 дней найдены события возможного BSOD: " + r.BlueScreens + ". Отправьте REPORT-ID специалисту до следующего обновления драйвера.");
            if (r.UnexpectedShutdowns >= 2) r.Recommendations.Add("Найдены повторные аварийные выключения. Проверьте питание, температуры и накопители.");
        }

        private static void ReadRuntimes(CareInsightsSnapshot75 r)
        {
            // Release stays 0 when the key or value is missing; the next line maps 533320 or more,
            // 528040 or more, any other positive value, and 0 to four labels.
            try { using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full")) if (k != null) r.DotNetRelease = Convert.ToInt32(k.GetValue("Release", 0)); }
            catch { }
            r.DotNetState = r.DotNetRelease >= 533320 ? ".NET Framework 4.8.1 или новее" : r.DotNetRelease >= 528040 ? ".NET Framework 4.8" : r.DotNetRelease > 0 ? "Устаревший .NET Framework" : "Не найден полный .NET Framework 4.x";
            // Both registry views are scanned because 32-bit installers register under a separate
            // view; one product can therefore be found twice, and the dedup pass below removes the
            // repeat.
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            {
                try
                {
                    using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
                    using (var root = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
                    {
                        // continue inside the using blocks disposes both keys before the next view
                        // is tried.
                        if (root == null) continue;
                        // At most 2000 entries per view; each subkey has its own try so one
                        // unreadable entry is skipped, not the whole view.
                        foreach (string name in root.GetSubKeyNames().Take(2000))
                        {
                            try
                            {
                                using (var key = root.OpenSubKey(name))
                                {
                                    string display = Convert.ToString(key.GetValue("DisplayName", "")).Trim(); if (display == "") continue;
                                    string low = display.ToLowerInvariant();
                                    // Matching is by substring in the lowercased display name: a
                                    // Visual C++ entry naming one of these years, or a .NET entry
                                    // containing "5.0", "6.0" or "7.0", is collected.
                                    if (low.Contains("visual c++") && (low.Contains("2005") || low.Contains("2008") || low.Contains("2010") || low.Contains("2012") || low.Contains("2013"))) r.LegacyRuntimes.Add(display);
                                    if (low.Contains(".net") && (low.Contains("5.0") || low.Contains("6.0") || low.Contains("7.0"))) r.LegacyRuntimes.Add(display);
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            // Case-insensitive sorting puts duplicates next to each other, so the loop only
            // compares neighbours; walking backwards keeps the indexes of unvisited items valid
            // after RemoveAt.
            r.LegacyRuntimes.Sort(StringComparer.OrdinalIgnoreCase);
            for (int i = r.LegacyRuntimes.Count - 1; i > 0; i--) if (string.Equals(r.LegacyRuntimes[i], r.LegacyRuntimes[i - 1], StringComparison.OrdinalIgnoreCase)) r.LegacyRuntimes.RemoveAt(i);
            // Old-framework advice needs a detected release below 528040; a missing release (0)
            // gives no advice here.
            if (r.DotNetRelease > 0 && r.DotNetRelease < 528040) r.Recommendations.Add("Установлен старый .NET Framework. Проверьте совместимость приложений перед обновлением среды выполнения.");
            if (r.LegacyRuntimes.Count > 0) r.Recommendations.Add("Найдены старые среды .NET/Visual C++. Не удаляйте их автоматически: старые программы могут зависеть от конкретной версии.");
        }

        private static void ReadGraphics(CareInsightsSnapshot75 r)
        {
            try
            {
                // Each adapter becomes "name · driver · status"; missing parts become empty
                // strings.
                using (var s = new ManagementObjectSearcher("SELECT Name,DriverVersion,Status,VideoProcessor FROM Win32_VideoController"))
                    foreach (ManagementObject o in s.Get()) r.GraphicsAdapters.Add(Text(o["Name"]) + " · " + Text(o["DriverVersion"]) + " · " + Text(o["Status"]));
            }
            catch { }
            var services = new List<string>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name,DisplayName,State,StartMode FROM Win32_Service"))
                    foreach (ManagementObject o in s.Get())
                    {
                        string name = Text(o["Name"]), dn = Text(o["DisplayName"]); string low = (name + " " + dn).ToLowerInvariant();
                        // A service is collected as "Name: State/StartMode" when its name or
                        // display name contains nvidia, amd or radeon, or contains both intel and
                        // graphics.
                        if (low.Contains("nvidia") || low.Contains("amd") || low.Contains("radeon") || (low.Contains("intel") && low.Contains("graphics"))) services.Add(name + ": " + Text(o["State"]) + "/" + Text(o["StartMode"]));
                    }
            }
            catch { }
            // Only the first 12 matches are joined into the summary.
            r.GraphicsServices = services.Count == 0 ? "Службы производителя не найдены" : string.Join("; ", services.Take(12));
            // DirectXVersion is set only when the key exists; a key without Version gives the
            // fallback text.
            try { using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\DirectX")) if (k != null) r.DirectXVersion = Convert.ToString(k.GetValue("Version", "Не определено")); }
            catch { }
            // Looks for "Error" anywhere in the combined adapter string, ignoring case, so the
            // name and driver parts are searched too.
            if (r.GraphicsAdapters.Any(x => x.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0)) r.Recommendations.Add("Графический адаптер сообщает ошибку. Используйте официальный пакет для точной модели и Hardware ID.");
        }

        private static void Score(CareInsightsSnapshot75 r)
        {
            // A null score from the assessment selects the "not all checks available" label.
            var assessment = ElbeVioCore.HealthAssessment.Collect();
            r.HealthScore = assessment.score;
            r.HealthLabel = assessment.score == null ? "Не все проверки доступны" : "Четыре показателя Windows";
            // Forecast takes the first matching case: a predicted disk failure, then two or more
            // blue screens or three or more unexpected shutdowns, then battery wear of 50% or
            // more, otherwise the neutral text.
            r.Forecast = r.Disks.Any(x => x.FailurePredicted) ? "Высокий риск потери данных по сигналу Windows" : r.BlueScreens >= 2 || r.UnexpectedShutdowns >= 3 ? "Стабильность ухудшается: перед изменениями нужен отчёт и резервная копия" : r.BatteryWearPercent >= 50 ? "Накопители стабильны, но батарея существенно изношена" : "Явного ухудшения по доступным показателям не обнаружено";
            // Must stay the last step: the fallback note is added only when no reader produced
            // advice.
            if (r.Recommendations.Count == 0) r.Recommendations.Add("Критичных признаков ухудшения не обнаружено. Сохраните этот результат как точку сравнения.");
        }
    }

    public static class CareBenchmark75
    {
        /// <summary>
        /// Fixed path under local app data; the folder is created on every call so Save and Compare
        /// can both rely on it.
        /// </summary>
        private static string PathName()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "care-baseline-75.json");
        }

        public static string Save(AdvancedSnapshot snapshot)
        {
            if (snapshot == null) throw new InvalidOperationException("Сначала выполните полную диагностику.");
            // Save overwrites any earlier file, so Compare always measures against the most recent
            // baseline.
            var values = Values(snapshot); values["saved_at"] = DateTime.UtcNow.ToString("o");
            File.WriteAllText(PathName(), new JavaScriptSerializer().Serialize(values), Encoding.UTF8);
            // CPU and RAM are rounded to whole percent for the message, while the file keeps one
            // decimal.
            return "Базовый тест сохранён: здоровье " + snapshot.HealthText + ", CPU " + Math.Round(snapshot.CpuLoadPercent) + "%, RAM " + Math.Round(snapshot.MemoryUsedPercent) + "%.";
        }

        public static string Compare(AdvancedSnapshot snapshot)
        {
            if (snapshot == null) throw new InvalidOperationException("Сначала выполните повторную диагностику.");
            // A baseline written by Save must exist; its keys must match those produced by Values,
            // or Delta cannot find them.
            if (!File.Exists(PathName())) throw new InvalidOperationException("Сначала сохраните тест «до обслуживания».");
            var old = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(PathName(), Encoding.UTF8));
            var now = Values(snapshot);
            return "Сравнение до/после: здоровье " + Delta(old, now, "health", " п.п.", true) + ", CPU " + Delta(old, now, "cpu", " п.п.", false) + ", RAM " + Delta(old, now, "ram", " п.п.", false) + ", диск " + Delta(old, now, "disk", " п.п.", false) + ", задержка " + Delta(old, now, "latency", " мс", false) + ".";
        }

        private static Dictionary<string, object> Values(AdvancedSnapshot s)
        {
            // These keys define the stored format; Delta reads health, cpu, ram, disk and latency
            // from both dictionaries.
            return new Dictionary<string, object> { { "health", s.HealthScore }, { "cpu", Math.Round(s.CpuLoadPercent, 1) }, { "ram", Math.Round(s.MemoryUsedPercent, 1) }, { "disk", Math.Round(s.DiskActivePercent, 1) }, { "latency", s.NetworkLatencyMs } };
        }

        private static string Delta(Dictionary<string, object> old, Dictionary<string, object> now, string key, string suffix, bool higherBetter)
        {
            // d is rounded to one decimal; e.g. CPU 30 before and 25.4 after give d = -4.6, shown
            // as "-4.6 п.п." and, since lower is better for CPU, marked better. Only positive
            // values get an explicit plus sign.
            double a = Convert.ToDouble(old[key]), b = Convert.ToDouble(now[key]), d = Math.Round(b - a, 1);
            string text = (d > 0 ? "+" : "") + d + suffix;
            // After rounding, |d| < 0.1 means exactly zero, reported as unchanged.
            if (Math.Abs(d) < 0.1) return text + " без изменений";
            bool better = higherBetter ? d > 0 : d < 0;
            return text + (better ? " лучше" : " хуже");
        }
    }
}
