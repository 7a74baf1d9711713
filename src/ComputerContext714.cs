using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace GarsaTor
{
    /// <summary>
    /// The last known picture of this computer: the scan result, the advanced analysis and the
    /// exact hardware list, kept together for the devices page, the journal, telemetry and the
    /// Pulse AI context.
    /// </summary>
    public static class ComputerContext714
    {
        static readonly object Gate = new object();
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static Dictionary<string, object> scan, analysis;
        static object hardware, collectionErrors;
        static string capturedAt;

        /// <summary>
        /// A copy of the context. "hardware" (groups of field dictionaries) and
        /// "collection_errors" are present only once a hardware list has been captured.
        /// </summary>
        public static Dictionary<string, object> Snapshot()
        {
            lock (Gate)
            {
                var context = new Dictionary<string, object> { { "captured_at", capturedAt }, { "scan", scan }, { "analysis", analysis } };
                if (hardware != null) { context["hardware"] = hardware; context["collection_errors"] = collectionErrors ?? new object[0]; }
                return context;
            }
        }

        /// <summary>
        /// Stores the results of a completed scan; HardwareIntelligence719.Snapshot gives the
        /// "hardware" groups and "collection_errors". A null part keeps what was captured before.
        /// </summary>
        public static void Capture(ScanResult result, AdvancedSnapshot advanced, Dictionary<string, object> hardwareIntelligence)
        {
            var scanPart = result == null ? null : new Dictionary<string, object> {
                { "manufacturer", result.Manufacturer }, { "model", result.Model }, { "windows", result.Windows }, { "bios", result.Bios },
                { "processor", result.Processor }, { "graphics", result.Graphics }, { "memory", result.Memory }, { "storage", result.Storage },
                { "battery", result.Battery }, { "uptime", result.Uptime }, { "problem_devices", result.ProblemDevices }, { "problems", result.Problems.ToArray() },
                { "installed_drivers", result.DriverRecords.Count }, { "findings", result.Findings.Count }, { "source_errors", result.SourceErrors.Values.ToArray() },
                { "completed_at", result.Completed == default(DateTime) ? "" : result.Completed.ToUniversalTime().ToString("o") } };
            lock (Gate)
            {
                if (scanPart != null) scan = scanPart;
                if (advanced != null) analysis = Analysis(advanced);
                if (hardwareIntelligence != null) Hardware(hardwareIntelligence);
                capturedAt = DateTime.UtcNow.ToString("o");
            }
        }

        /// <summary>
        /// The context with a health report attached: the one passed in, else the last one
        /// HealthAssessment collected, as a plain dictionary so the result serializes as JSON.
        /// </summary>
        public static Dictionary<string, object> Health(ElbeVioCore.HealthReport health = null)
        {
            var context = Snapshot();
            context["health"] = Plain(health ?? ElbeVioCore.HealthAssessment.Last);
            return context;
        }

        /// <summary>
        /// Collects current diagnostics for an AI answer: the four-factor health report (cached by
        /// HealthAssessment for two minutes), the advanced analysis and the hardware list.
        /// </summary>
        public static void RefreshForAi()
        {
            ElbeVioCore.HealthAssessment.Collect();
            Capture(null, AdvancedAnalyzer.Analyze(), HardwareIntelligence719.Snapshot());
        }

        static Dictionary<string, object> Analysis(AdvancedSnapshot a)
        {
            return new Dictionary<string, object> {
                { "critical_events", a.CriticalEvents }, { "error_events", a.ErrorEvents }, { "warning_events", a.WarningEvents },
                { "cpu_temperature", a.CpuTemperature }, { "cpu_load_percent", a.CpuLoadPercent }, { "gpu_load_percent", a.GpuLoadPercent },
                { "memory_used_percent", a.MemoryUsedPercent }, { "disk_active_percent", a.DiskActivePercent }, { "disk_free_percent", a.DiskFreePercent },
                { "disk_health", a.DiskHealth }, { "defender_state", a.DefenderState }, { "graphics_state", a.GraphicsState }, { "graphics_driver", a.GraphicsDriver },
                { "pending_restart", a.PendingRestart }, { "startup_items", a.StartupItems }, { "cleanup_bytes", a.CleanupBytes }, { "network_latency_ms", a.NetworkLatencyMs },
                { "unsigned_drivers", a.UnsignedDriverCount }, { "automatic_services_stopped", a.AutomaticServicesStopped }, { "health_score", a.HealthScore },
                { "recommendations", a.Recommendations.ToArray() } };
        }

        static void Hardware(Dictionary<string, object> value)
        {
            var plain = (Dictionary<string, object>)Plain(value);
            object groups, errors;
            hardware = plain.TryGetValue("hardware", out groups) ? groups : new Dictionary<string, object>();
            collectionErrors = plain.TryGetValue("collection_errors", out errors) ? errors : new object[0];
        }

        static object Plain(object value) { return value == null ? null : Json.DeserializeObject(Json.Serialize(value)); }
    }
}
