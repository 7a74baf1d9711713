/*
 * Reports client events, health metrics and long-running actions twice: to the local journal
 * through Journal714.Record and to the server through LicenseClient.ApiPost. Each method writes
 * the journal entry first and then posts, swallowing any exception from the post, so a network or
 * server failure never reaches the caller. Action creates an id that callers pass back to
 * ActionUpdate for later progress and completion reports. Both of those methods post to the same
 * endpoint.
 */
using System;
using System.Collections.Generic;

namespace GarsaTor
{
    public static class ClientTelemetry
    {
        public static void Event(string type, string title, Dictionary<string, object> details)
        {
            // The journal status comes from the type: a type containing "failed", such as
            // "scan_failed", is logged as "failed", and any other type as "completed". A null type
            // throws here, before anything is posted.
            Journal714.Record(type,type.Contains("failed")?"failed":"completed",title,details);
            // A null details is sent as an empty dictionary, so the server always receives an
            // object.
            try { LicenseClient.ApiPost("/events", new Dictionary<string, object> { { "device_hash", LicenseClient.DeviceHash() }, { "event_type", type }, { "title", title }, { "details", details ?? new Dictionary<string, object>() }, { "app_version", LicenseClient.AppVersion } }); } catch { }
        }
        public static void Metrics(AdvancedSnapshot s)
        {
            // Each snapshot property is sent under a server key; latency_ms carries
            // NetworkLatencyMs.
            try { LicenseClient.ApiPost("/metrics", new Dictionary<string, object> { { "device_hash", LicenseClient.DeviceHash() }, { "metrics", new Dictionary<string, object> { { "health_score", s.HealthScore }, { "cpu_temperature", s.CpuTemperature }, { "cpu_load_percent", s.CpuLoadPercent }, { "gpu_load_percent", s.GpuLoadPercent }, { "memory_used_percent", s.MemoryUsedPercent }, { "disk_active_percent", s.DiskActivePercent }, { "disk_free_percent", s.DiskFreePercent }, { "critical_events", s.CriticalEvents }, { "error_events", s.ErrorEvents }, { "cleanup_bytes", s.CleanupBytes }, { "latency_ms", s.NetworkLatencyMs }, { "disk_health", s.DiskHealth } } } }); } catch { }
        }
        public static string Action(string actionType, string title, string state, int progress, string stage, int etaSeconds, Dictionary<string, object> details)
        {
            // The id joins the UTC time to the second with the first 8 hex digits of a new GUID in
            // upper case, so two actions started in the same second still get different ids.
            string id = "ACTION-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            // Copying keeps the extra keys out of the caller's dictionary. The server receives the
            // original details without action_id, progress or eta_seconds.
            var localDetails = details == null ? new Dictionary<string, object>() : new Dictionary<string, object>(details);
            localDetails["action_id"] = id;
            localDetails["progress"] = progress;
            localDetails["eta_seconds"] = etaSeconds;
            Journal714.Record(actionType, state, title + " · " + stage, localDetails);
            try
            {
                var response = LicenseClient.ApiPost("/actions/record", new Dictionary<string, object> {
                    { "action_id", id }, { "device_hash", LicenseClient.DeviceHash() }, { "action_type", actionType }, { "title", title },
                    { "status", state }, { "progress", progress }, { "stage", stage }, { "eta_seconds", etaSeconds }, { "details", details ?? new Dictionary<string, object>() }, { "app_version", LicenseClient.AppVersion }
                });
                // The server may assign its own id, and that id is the one returned for
                // ActionUpdate. If the post fails, the locally built id is kept.
                if (response.ContainsKey("action_id")) id = Convert.ToString(response["action_id"]);
            }
            catch { }
            return id;
        }
        public static void ActionUpdate(string id, string actionType, string title, string state, int progress, string stage, int etaSeconds, Dictionary<string, object> result, string error = null)
        {
            // As in Action, the copy leaves the caller's dictionary untouched, and the server gets
            // the original result.
            var localResult = result == null ? new Dictionary<string, object>() : new Dictionary<string, object>(result);
            localResult["action_id"] = id; localResult["progress"] = progress; localResult["eta_seconds"] = etaSeconds;
            // Only the terminal states "completed" and "failed" attach a computer snapshot, and
            // only to the journal entry.
            if (state == "completed" || state == "failed") localResult["computer"] = ComputerContext714.Snapshot();
            // A null error stays null in the journal but is posted to the server as an empty
            // string.
            localResult["error"] = error;
            Journal714.Record(actionType, state, title + " · " + stage, localResult);
            try { LicenseClient.ApiPost("/actions/record", new Dictionary<string, object> { { "action_id", id }, { "device_hash", LicenseClient.DeviceHash() }, { "action_type", actionType }, { "title", title }, { "status", state }, { "progress", progress }, { "stage", stage }, { "eta_seconds", etaSeconds }, { "result", result ?? new Dictionary<string, object>() }, { "error", error ?? "" }, { "app_version", LicenseClient.AppVersion } }); } catch { }
        }
    }
}
