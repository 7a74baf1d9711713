/*
 * Builds a rule-based diagnostic reply, in Russian, to a user's question from a fresh system scan
 * and an advanced snapshot. Hardware and stability findings go into a list of likely causes, and
 * recommended steps go into a list of actions. Keywords found in the lowercased question add
 * topic-specific actions. Each list gets a fallback entry when it is empty, and the reply prints
 * at most six causes and seven actions.
 */
namespace GarsaTor {
using System;
using System.Collections.Generic;
using System.Linq;

public static class LocalSupportAssistant {
    /// <summary>
    /// Both scans run on every call, so the reply reflects the current machine state, but the full
    /// cost of SystemScanner.Scan and AdvancedAnalyzer.Analyze is paid each time.
    /// </summary>
    public static string Analyze(string question) {
        ScanResult result = SystemScanner.Scan();
        AdvancedSnapshot snapshot = AdvancedAnalyzer.Analyze(); CareInsightsSnapshot75 care = snapshot.Care;
        List<string> likely = new List<string>(), actions = new List<string>();
        // A null question becomes empty, so only the scan-driven rules below apply; lowercasing
        // lets the keyword checks match whatever case the user typed.
        string query = (question ?? "").ToLowerInvariant();
        if (result.ProblemDevices > 0) actions.Add("сначала исправить проблемные устройства: " + result.ProblemDevices);
        if (result.Findings.Any(x => x.AutomationMode == "windows_update" || x.AutomationMode == "auto_resolve")) actions.Add("выполнить установку официальных драйверов из раздела «Драйверы»");
        if (snapshot.UnsignedDriverCount > 0) actions.Add("не обновлять поверх неподписанных драйверов без резервной копии");
        if (snapshot.DiskFreePercent < 15) actions.Add("освободить место на диске — осталось " + snapshot.DiskFreePercent + "%");
        if (snapshot.PendingRestart) actions.Add("перезагрузить Windows для завершения текущих обновлений");
        if (snapshot.NvidiaServiceState != "не применяется" && snapshot.NvidiaServiceState.IndexOf("Running", StringComparison.OrdinalIgnoreCase) < 0) actions.Add("проверить NVIDIA Display Container и официальный графический пакет");
        // Inserted at index 0 so that saving files comes before every other action and is never
        // dropped by the Take(7) cut at the end.
        if (care.Disks.Any(x => x.FailurePredicted)) { likely.Add("накопитель сообщает прогнозируемый отказ"); actions.Insert(0, "немедленно сохранить важные файлы и не запускать массовую установку"); }
        if (care.BlueScreens > 0) likely.Add("события BSOD за 7 дней: " + care.BlueScreens);
        if (care.UnexpectedShutdowns >= 2) likely.Add("повторные аварийные выключения: " + care.UnexpectedShutdowns);
        if (care.AppCrashes + care.AppHangs >= 4) likely.Add("нестабильные приложения: " + (care.AppCrashes + care.AppHangs) + " событий");
        if (care.BatteryWearPercent >= 35) likely.Add("износ батареи " + Math.Round(care.BatteryWearPercent,1) + "%");
        if (care.DpcLoadPercent >= 10) likely.Add("повышенная DPC-нагрузка " + Math.Round(care.DpcLoadPercent,1) + "%");
        if (care.AudioDeviceErrors > 0) likely.Add("Windows сообщает ошибку аудиоустройства");
        // At least three startup items must have an impact score of 45 or more; two heavy items
        // add no cause.
        if (care.Startup.Count(x => x.ImpactScore >= 45) >= 3) likely.Add("несколько тяжёлых элементов автозагрузки");
        // Keywords are plain substring matches, so any word containing "сеть" triggers this rule;
        // a negative latency is reported as the server being unreachable rather than as a number.
        if (query.Contains("интернет") || query.Contains("сеть") || query.Contains("ping")) actions.Add(snapshot.NetworkLatencyMs < 0 ? "проверить DNS/VPN/прокси — сервер недоступен" : "задержка до Pulse: " + snapshot.NetworkLatencyMs + " мс");
        if (query.Contains("торм") || query.Contains("медлен") || query.Contains("фриз")) actions.Add("нагрузка: CPU " + Math.Round(snapshot.CpuLoadPercent) + "%, RAM " + Math.Round(snapshot.MemoryUsedPercent) + "%, диск " + Math.Round(snapshot.DiskActivePercent) + "%");
        if (query.Contains("звук") || query.Contains("аудио") || query.Contains("трещ")) actions.Add("проверить аудиодрайвер и повторить тест DPC без фоновых загрузок");
        if (query.Contains("син") || query.Contains("bsod") || query.Contains("перезагруз")) actions.Add("перед изменениями создать точку восстановления и приложить REPORT-ID с событиями стабильности");
        if (query.Contains("батар") || query.Contains("заряд")) actions.Add(care.BatterySummary());
        if (actions.Count == 0) actions.Add("критичных причин не найдено; отправьте специалисту полный REPORT-ID для анализа журнала Windows");
        if (likely.Count == 0) likely.Add("явная единственная причина не подтверждена; нужен полный REPORT-ID");
        // Only the first six causes and seven actions are printed, and later entries are dropped
        // silently; for example, with nine actions the last two never appear.
        return "Локальная справка · база правил, не нейросеть" + "\n" + "Состояние: " + snapshot.HealthScore + "% · " + care.HealthLabel + " · ошибок Windows: " + snapshot.ErrorEvents + " · драйверов: " + result.DriverRecords.Count + "\n" + "Возможные причины: " + string.Join("; ", likely.Take(6)) + "." + "\n" + "Рекомендуемый порядок: " + string.Join("; ", actions.Take(7)) + "." + "\n" + "Это вероятностная подготовка для специалиста: помощник не выполнял изменения и не ставит окончательный диагноз.";
    }
}
}
