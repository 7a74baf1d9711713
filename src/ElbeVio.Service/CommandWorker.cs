using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using ElbeVioCore;
using Microsoft.Win32;

namespace ElbeVio.Service
{
    /// <summary>
    /// The last server contact and the last error, under the HKLM key that ServiceManager.Read in
    /// ElbeVio shows on the «Служба» page. A successful contact clears the error.
    /// </summary>
    public static class ServiceStatus
    {
        public const string Key = @"SOFTWARE\GarsaTor\ElbeVioService";
        public static void Contact() { Write("LastContact", DateTime.UtcNow.ToString("o")); Write("LastError", ""); }
        public static void Error(string message) { Write("LastError", message ?? ""); }
        static void Write(string name, string value)
        {
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = root.CreateSubKey(Key)) key.SetValue(name, value);
        }
    }

    /// <summary>
    /// Polls the service's commands, acknowledges each on delivery, runs the enrolled background
    /// diagnostics and reports the results, in the shapes of the client's device commands.
    /// </summary>
    public sealed class CommandWorker
    {
        // The commands this program can run; a command also needs its capability enrolled.
        static readonly Dictionary<string, Func<ServiceConfig, Dictionary<string, object>>> Runs = new Dictionary<string, Func<ServiceConfig, Dictionary<string, object>>> { { "scan", Scan }, { "report", Report } };
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly ServiceConfig config;
        readonly Func<string, Dictionary<string, object>, Dictionary<string, object>> post;
        readonly HashSet<long> delivered = new HashSet<long>();

        public CommandWorker(ServiceConfig config, Func<string, Dictionary<string, object>, Dictionary<string, object>> post = null) { this.config = config; this.post = post ?? Post; }

        string WorkerId { get { return "SVC-" + config.ServiceId + "-" + config.Version; } }

        /// <summary>
        /// One round. Nothing is polled while a Game Boost session is active in any user session
        /// (false is returned). A failed poll or report is recorded as the last error; the next
        /// round tries again.
        /// </summary>
        public bool Cycle()
        {
            if (GameBoostActivity.AnyActive()) return false;
            try
            {
                if (!config.Capabilities.Contains("command_receipt")) throw new InvalidOperationException("Служба не подключена к приёму команд: переустановите её из ElbeVio.");
                var response = post("/service/commands/poll", new Dictionary<string, object> { { "service_id", config.ServiceId }, { "device_hash", config.DeviceHash }, { "worker_id", WorkerId }, { "limit", 10 } });
                ServiceStatus.Contact();
                var items = response.ContainsKey("commands") ? response["commands"] as IEnumerable : null;
                if (items != null) foreach (var command in items.OfType<Dictionary<string, object>>().ToList()) Handle(command);
            }
            catch (Exception ex) { ServiceStatus.Error(ex.Message); }
            return true;
        }

        /// <summary>
        /// A command is acknowledged as "delivered" once; a command seen again is skipped. One
        /// outside the enrolled capabilities, or one this program cannot run, is "rejected" with
        /// the reason; the others run and end as "succeeded" or "failed".
        /// </summary>
        void Handle(Dictionary<string, object> command)
        {
            long id;
            if (!long.TryParse(Convert.ToString(command.ContainsKey("id") ? command["id"] : "0"), out id) || id < 1 || delivered.Contains(id)) return;
            string type = Convert.ToString(command.ContainsKey("job_type") ? command["job_type"] : ""), lease = Convert.ToString(command.ContainsKey("lease_token") ? command["lease_token"] : "");
            Update(id, lease, "delivered", new Dictionary<string, object>());
            delivered.Add(id);
            if (!config.Capabilities.Contains(type) || !Runs.ContainsKey(type))
            {
                Update(id, lease, "rejected", new Dictionary<string, object> { { "error", config.Capabilities.Contains(type) ? "not_supported_by_service" : "capability_not_enrolled" }, { "job_type", type } });
                return;
            }
            Dictionary<string, object> result;
            try { Update(id, lease, "running", new Dictionary<string, object>()); result = Runs[type](config); }
            catch (Exception ex)
            {
                ServiceStatus.Error(type + ": " + ex.Message);
                Update(id, lease, "failed", new Dictionary<string, object> { { "error", ex.Message }, { "error_type", ex.GetType().Name }, { "service_version", config.Version } });
                return;
            }
            Update(id, lease, "succeeded", result);
        }

        void Update(long id, string lease, string status, Dictionary<string, object> result)
        {
            post("/service/commands/update", new Dictionary<string, object> { { "job_id", id }, { "service_id", config.ServiceId }, { "device_hash", config.DeviceHash }, { "lease_token", lease }, { "worker_id", WorkerId }, { "status", status }, { "result", result } });
        }

        /// <summary>The four-factor health assessment of the client, collected by the service.</summary>
        static Dictionary<string, object> Scan(ServiceConfig config)
        {
            var health = HealthAssessment.Collect();
            return new Dictionary<string, object> { { "status", "succeeded" }, { "completed_locally_at", DateTime.UtcNow.ToString("s") + "Z" }, { "service_version", config.Version }, { "health_score", health.score }, { "health", Json.DeserializeObject(Json.Serialize(health)) } };
        }

        /// <summary>
        /// A technical report of what the service can see without a user: the service itself,
        /// Windows, and the health assessment.
        /// </summary>
        static Dictionary<string, object> Report(ServiceConfig config)
        {
            var result = Scan(config);
            result["schema"] = "elbevio-service-report/7.14"; result["created_at"] = DateTime.UtcNow.ToString("o"); result["service_id"] = config.ServiceId; result["device_hash"] = config.DeviceHash;
            result["windows_service"] = "Running"; result["windows"] = Environment.OSVersion.VersionString; result["uptime_hours"] = Math.Round(Environment.TickCount / 3600000.0, 1);
            return result;
        }

        /// <summary>
        /// POSTs JSON to api_base with the service token. An answer without ok=true throws with the
        /// server's error code.
        /// </summary>
        Dictionary<string, object> Post(string path, Dictionary<string, object> body)
        {
            var request = WebRequest.Create(config.ApiBase + path);
            request.Method = "POST"; request.ContentType = "application/json"; request.Timeout = 30000;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + config.ServiceToken;
            var http = request as HttpWebRequest; if (http != null) { http.AllowAutoRedirect = false; http.UserAgent = "ElbeVio.Service/" + config.Version; }
            byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(body));
            using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            string text;
            try { using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) text = reader.ReadToEnd(); }
            catch (WebException ex) when (ex.Response != null) { using (var response = ex.Response) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) text = reader.ReadToEnd(); }
            Dictionary<string, object> parsed;
            try { parsed = Json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>(); } catch (ArgumentException) { parsed = new Dictionary<string, object>(); }
            if (!parsed.ContainsKey("ok") || !true.Equals(parsed["ok"])) throw new InvalidOperationException("Сервер отклонил запрос службы " + path + ": " + (parsed.ContainsKey("error") ? Convert.ToString(parsed["error"]) : "нет ответа"));
            return parsed;
        }
    }
}
