// ElbeVioServer, service area: a stand-in for the enrollment and command queue of the background service
// ElbeVio.Service.exe. Enrollment is made with a signed-in session for its own device; the service then calls
// https://license-service.example/api/v1 with the service token it was given. Commands are queued by a test's own
// step (QueueServiceCommand), as the account's web cabinet would; each one ends once the service reports a final status.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElbeVio.Stubs
{
    public sealed partial class ElbeVioServer
    {
        const string ServiceApi = "https://license-service.example/api/v1";
        static readonly string[] ServiceCapabilities = { "command_receipt", "report", "scan" };
        static readonly string[] CommandStatuses = { "delivered", "rejected", "running", "succeeded", "failed" };
        public sealed class ServiceRecord { public string Id, Token, DeviceHash, Version; public long AccountId; public string[] Capabilities; public DateTime LastSeen; }
        public sealed class ServiceCommand { public long Id; public string ServiceId, JobType, Lease, Status = "queued"; public List<string> History = new List<string>(); public Dictionary<string, object> Result; }
        public readonly List<ServiceRecord> Services = new List<ServiceRecord>();
        public readonly List<ServiceCommand> ServiceCommands = new List<ServiceCommand>();

        /// <summary>A test's own step: the account's cabinet asks the service for a command.</summary>
        public ServiceCommand QueueServiceCommand(string serviceId, string jobType)
        {
            lock (Gate)
            {
                var command = new ServiceCommand { Id = NextId(), ServiceId = serviceId, JobType = jobType, Lease = Guid.NewGuid().ToString("N") };
                ServiceCommands.Add(command); return command;
            }
        }

        void MapService()
        {
            Post("/service/enroll", c =>
            {
                var session = SessionOf(c);
                if (session == null) return Fail(401, "unauthorized");
                if (session.DeviceHash != c.Str("device_hash")) return Fail(403, "session_device_mismatch");
                if (!true.Equals(c.Get("allow_background_diagnostics"))) return Fail(400, "consent_required");
                // Only the capabilities the server offers are enrolled, whatever else is asked for.
                var asked = (c.Get("capabilities") as IEnumerable ?? new object[0]).Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture));
                var record = new ServiceRecord { Id = "SVC-" + NextId().ToString("D6", CultureInfo.InvariantCulture), Token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"), DeviceHash = c.Str("device_hash"), Version = c.Str("service_version"), AccountId = session.Account.Id, Capabilities = ServiceCapabilities.Intersect(asked).ToArray() };
                // A new enrollment of the same device replaces the one before, whose token stops working.
                Services.RemoveAll(s => s.DeviceHash == record.DeviceHash && s.AccountId == record.AccountId);
                Services.Add(record);
                return Ok(new Dictionary<string, object> { { "ok", true }, { "service_id", record.Id }, { "service_token", record.Token }, { "capabilities", record.Capabilities } });
            });
            Post(ServiceApi + "/service/commands/poll", c =>
            {
                var service = ServiceOf(c);
                if (service == null) return Fail(401, "unauthorized");
                service.LastSeen = DateTime.UtcNow;
                int limit = Math.Max(1, Math.Min(20, (int)(c.Get("limit") as int? ?? 10)));
                var open = ServiceCommands.Where(x => x.ServiceId == service.Id && (x.Status == "queued" || x.Status == "delivered" || x.Status == "running")).Take(limit);
                return Ok(new Dictionary<string, object> { { "ok", true }, { "commands", open.Select(x => new Dictionary<string, object> { { "id", x.Id }, { "public_id", "JOB-" + x.Id }, { "job_type", x.JobType }, { "lease_token", x.Lease } }).ToArray() } });
            });
            Post(ServiceApi + "/service/commands/update", c =>
            {
                var service = ServiceOf(c);
                if (service == null) return Fail(401, "unauthorized");
                long id; long.TryParse(c.Str("job_id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
                var command = ServiceCommands.FirstOrDefault(x => x.Id == id && x.ServiceId == service.Id);
                if (command == null) return Fail(404, "command_not_found");
                if (command.Lease != c.Str("lease_token")) return Fail(409, "lease_mismatch");
                string status = c.Str("status");
                if (!CommandStatuses.Contains(status)) return Fail(400, "invalid_status");
                if (command.Status == "rejected" || command.Status == "succeeded" || command.Status == "failed") return Fail(409, "command_finished");
                command.Status = status; command.History.Add(status); command.Result = c.Get("result") as Dictionary<string, object>;
                return Ok(new Dictionary<string, object> { { "ok", true }, { "status", status } });
            });
        }

        /// <summary>The service whose token is given and whose id the call names.</summary>
        ServiceRecord ServiceOf(Call c) { return Services.FirstOrDefault(s => c.Token.Length > 0 && s.Token == c.Token && s.Id == c.Str("service_id")); }
    }
}
