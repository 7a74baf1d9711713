using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using ElbeVioCore;

namespace GarsaTor
{
    /// <summary>
    /// Server enrichment of a finished scan: the verified catalog, the driver registry, system
    /// components and OEM agents each add their findings in place and record their own failure in
    /// SourceErrors, so one unreachable source does not stop the others. The sources match by
    /// hardware ids and manufacturer alone; the analysis goes to the server with the inventory.
    /// </summary>
    public static class CatalogService
    {
        public static void Enrich(ScanResult scan, AdvancedSnapshot advanced)
        {
            CloudSync.EnrichCatalog(scan); CloudSync.EnrichRegistry(scan); CloudSync.EnrichComponents(scan); CloudSync.EnrichOemAgents(scan);
        }
    }

    /// <summary>
    /// The one producer of the health verdict: the four measured factors of
    /// ElbeVioCore.HealthAssessment. fresh bypasses the two-minute cache.
    /// </summary>
    public static class HonestHealth
    {
        public static HealthReport Run(bool fresh) { return HealthAssessment.Collect(fresh); }
    }

    /// <summary>A user scan always measures anew.</summary>
    public static class HardwareHealthAssessor
    {
        public static HealthReport Assess() { return HonestHealth.Run(true); }
    }

    /// <summary>Background health checks report through the same store as the scan.</summary>
    public static class TurnkeyClient
    {
        public static void ReportHealth(HealthReport health, string[] errors) { HealthSnapshotStore.Record(health, "Плановая проверка", errors); }
    }

    /// <summary>
    /// Hands the warranty identity (manufacturer, model, serial) to the server journal, where the
    /// warranty lookup runs; empty parts are dropped.
    /// </summary>
    public static class WarrantyHelper713
    {
        public static void Apply(string device)
        {
            string text = string.Join(" ", (device ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            if (text.Length > 0) Journal714.Record("warranty.lookup", "started", "Проверка гарантии: " + text, new Dictionary<string, object> { { "device", text } });
        }
    }

    /// <summary>
    /// Exact models and parameters of the components, group by group, as Windows reports them
    /// (the shape the equipment section reads: "hardware" groups of field maps and
    /// "collection_errors").
    /// </summary>
    public static class HardwareIntelligence719
    {
        static readonly string[][] Groups = {
            new[] { "processor", "SELECT Name,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed FROM Win32_Processor" },
            new[] { "graphics", "SELECT Name,DriverVersion,VideoProcessor FROM Win32_VideoController" },
            new[] { "memory_modules", "SELECT Manufacturer,PartNumber,Capacity,Speed,ConfiguredClockSpeed FROM Win32_PhysicalMemory" },
            new[] { "motherboard", "SELECT Manufacturer,Product,Version FROM Win32_BaseBoard" },
            new[] { "physical_disks", "SELECT Model,Size,InterfaceType,MediaType,Status FROM Win32_DiskDrive" },
            new[] { "volumes", "SELECT DeviceID,FileSystem,Size,FreeSpace,DriveType FROM Win32_LogicalDisk WHERE DriveType=3" },
            new[] { "network", "SELECT Name,AdapterType,Speed,NetConnectionStatus FROM Win32_NetworkAdapter WHERE PhysicalAdapter=TRUE" },
            new[] { "audio", "SELECT Name,Manufacturer,Status FROM Win32_SoundDevice" },
            new[] { "windows", "SELECT Caption,Version,BuildNumber,TotalVisibleMemorySize,FreePhysicalMemory FROM Win32_OperatingSystem" },
            new[] { "computer", "SELECT Manufacturer,Model,TotalPhysicalMemory FROM Win32_ComputerSystem" } };

        public static Dictionary<string, object> Snapshot()
        {
            var hardware = new Dictionary<string, object>(); var errors = new List<string>();
            foreach (var group in Groups)
            {
                var items = new List<Dictionary<string, object>>();
                try
                {
                    using (var searcher = new ManagementObjectSearcher(group[1]))
                        foreach (ManagementObject item in searcher.Get()) using (item) items.Add(item.Properties.Cast<PropertyData>().ToDictionary(p => p.Name, p => p.Value));
                }
                catch (Exception ex) { errors.Add(group[0] + ": " + ex.Message); }
                hardware[group[0]] = items;
            }
            return new Dictionary<string, object> { { "hardware", hardware }, { "collection_errors", errors } };
        }
    }

    /// <summary>
    /// Consumable parts found among this PC's own devices (batteries, printers, scanners), recorded
    /// for the server catalog.
    /// </summary>
    public static class ConsumableCatalog719
    {
        public static void Local(ScanResult scan)
        {
            var items = scan.DriverRecords.Where(d => new[] { "Battery", "Printer", "PrintQueue", "Image" }.Contains(d.DeviceClass, StringComparer.OrdinalIgnoreCase))
                .Select(d => new Dictionary<string, object> { { "device_class", d.DeviceClass }, { "device_name", d.DeviceName }, { "manufacturer", d.Manufacturer } }).ToArray();
            Journal714.Record("consumables.local", "completed", "Расходные компоненты: " + items.Length + (scan.Battery == "Нет данных" ? "" : " · батарея " + scan.Battery), new Dictionary<string, object> { { "items", items }, { "battery", scan.Battery } });
        }
    }

    /// <summary>
    /// Sorts installed drivers by the age of their driver date: up to two years current, up to five
    /// aging, older legacy; no readable date is unknown.
    /// </summary>
    public static class DriverLifecycle719
    {
        static string Stage(DriverRecord d, DateTime now)
        {
            DateTime date;
            if (d.Date == null || d.Date.Length < 8 || !DateTime.TryParseExact(d.Date.Substring(0, 8), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date)) return "unknown";
            return date > now.AddYears(-2) ? "current" : date > now.AddYears(-5) ? "aging" : "legacy";
        }

        public static void Evaluate(ScanResult scan)
        {
            var now = DateTime.Now;
            var stages = scan.DriverRecords.Where(d => !string.IsNullOrWhiteSpace(d.Version)).GroupBy(d => Stage(d, now)).ToDictionary(g => g.Key, g => (object)g.Count());
            var legacy = scan.DriverRecords.Where(d => !string.IsNullOrWhiteSpace(d.Version) && Stage(d, now) == "legacy").Take(20).Select(d => d.DeviceName + " · " + d.Version).ToArray();
            Journal714.Record("drivers.lifecycle", "completed", "Драйверы старше пяти лет: " + legacy.Length, new Dictionary<string, object> { { "stages", stages }, { "legacy", legacy } });
        }
    }

    /// <summary>What a scan button asks for: the busy scan screen, the drivers page, the progress window.</summary>
    public sealed class Action715
    {
        public readonly bool Busy, Drivers, Prompt;
        public Action715(bool busy, bool drivers, bool prompt) { Busy = busy; Drivers = drivers; Prompt = prompt; }
    }
}

namespace ElbeVioCore
{
    /// <summary>
    /// Sends a health verdict to the server with where it came from and the errors met on the way;
    /// the scan and the background check both report through here.
    /// </summary>
    public static class HealthSnapshotStore
    {
        public static void Record(HealthReport health, string source, IEnumerable<string> errors)
        {
            GarsaTor.LicenseClient.ApiPost("/health/sync", new Dictionary<string, object> {
                { "device_hash", GarsaTor.LicenseClient.DeviceHash() }, { "source", source }, { "health", health },
                { "errors", (errors ?? new string[0]).Take(50).ToArray() } });
        }
    }
}
