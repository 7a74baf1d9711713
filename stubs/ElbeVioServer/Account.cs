// ElbeVioServer, account area: a stand-in for the account side of the license server (sign-in sessions,
// one-time portal links, account limits and the quota policy, news feed and acknowledgements, and the
// device commands the owner's account queues for a PC). State is in memory; commands are
// queued by QueueCommand, as the owner's web account would, since that account page is not rebuilt here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElbeVio.Stubs
{
    public sealed partial class ElbeVioServer
    {
        public sealed class DeviceCommand { public long Id; public string DeviceHash, JobType, LeaseToken = "", Status = "queued"; public readonly List<Dictionary<string, object>> Updates = new List<Dictionary<string, object>>(); }
        public readonly List<DeviceCommand> Commands = new List<DeviceCommand>();
        public readonly List<Dictionary<string, object>> Posts = new List<Dictionary<string, object>>();
        public readonly List<Dictionary<string, object>> Acks = new List<Dictionary<string, object>>();
        public readonly Dictionary<string, Session> PortalLinks = new Dictionary<string, Session>();
        /// <summary>The quota policy as the administrator set it: "public" (client limits) and "private" (account rules).</summary>
        public Dictionary<string, object> QuotaPolicy = new Dictionary<string, object> { { "policy_date", "2026-01-01" }, { "public", new Dictionary<string, object>() }, { "private", new Dictionary<string, object> { { "standard_rule", new Dictionary<string, object>() } } } };

        /// <summary>Queues a command for a PC, as the owner does from the web account.</summary>
        public DeviceCommand QueueCommand(string deviceHash, string jobType) { lock (Gate) { var command = new DeviceCommand { Id = NextId(), DeviceHash = deviceHash, JobType = jobType }; Commands.Add(command); return command; } }

        /// <summary>A session's public id, derived from its token so the token itself is never listed.</summary>
        static string SessionId(Session s) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s.Token))).Replace("-", "").Substring(0, 16).ToLowerInvariant(); }

        void MapAccount()
        {
            Get("/sessions", c =>
            {
                var me = SessionOf(c); if (me == null) return Fail(401, "unauthorized");
                var list = Sessions.Values.Where(s => s.Account == me.Account).OrderBy(s => s.Created).Select(s => (object)new Dictionary<string, object> { { "id", SessionId(s) }, { "device_hash", s.DeviceHash }, { "created_at", s.Created.ToString("o") }, { "is_current", s == me } }).ToArray();
                return Ok(new Dictionary<string, object> { { "ok", true }, { "sessions", list } });
            });
            Post("/sessions/revoke", c =>
            {
                var me = SessionOf(c); if (me == null) return Fail(401, "unauthorized");
                var target = Sessions.Values.FirstOrDefault(s => s.Account == me.Account && SessionId(s) == c.Str("session_id"));
                if (target == null) return Fail(404, "session_not_found");
                Sessions.Remove(target.Token);
                return Ok(new Dictionary<string, object> { { "ok", true } });
            });
            Post("/sessions/revoke-all", c =>
            {
                var me = SessionOf(c); if (me == null) return Fail(401, "unauthorized");
                var others = Sessions.Values.Where(s => s.Account == me.Account && s != me).ToList();
                foreach (var s in others) Sessions.Remove(s.Token);
                return Ok(new Dictionary<string, object> { { "ok", true }, { "revoked", others.Count } });
            });
            Post("/account-link", c =>
            {
                var me = SessionOf(c); if (me == null) return Fail(401, "unauthorized");
                string code = Secret(16); PortalLinks[code] = me;
                return Ok(new Dictionary<string, object> { { "ok", true }, { "url", "https://garsator.example/account/link?code=" + code + (c.Str("return_to").Length > 0 ? "&return_to=" + Uri.EscapeDataString(c.Str("return_to")) : "") }, { "expires_in", 120 }, { "message", "Ссылка создана для " + me.Account.Email } });
            });
            Post("/client/account-limits", c =>
            {
                var me = SessionOf(c); if (me == null) return Fail(401, "unauthorized");
                // No licence is ever granted here, so every quota and feature reads as refused.
                int devices = Sessions.Values.Where(s => s.Account == me.Account).Select(s => s.DeviceHash).Distinct().Count();
                return Ok(new Dictionary<string, object> { { "ok", true }, { "devices_used", devices }, { "max_devices", 0 }, { "ai_requests_10m", 0 },
                    { "quota", new Dictionary<string, object> { { "allowed", false }, { "message", "Лицензия не активна." }, { "used", 0 }, { "period_limit", 0 }, { "period_remaining", 0 } } },
                    { "features", new Dictionary<string, object>() } });
            });
            Get("/client/quota-policy", c => Ok(QuotaPolicy));
            Get("/news", c =>
            {
                int limit; if (!int.TryParse(c.Query["limit"], out limit) || limit <= 0) limit = 20;
                return Ok(new Dictionary<string, object> { { "ok", true }, { "posts", Posts.Take(limit).Cast<object>().ToArray() } });
            });
            Post("/news/ack", c =>
            {
                if (SessionOf(c) == null) return Fail(401, "unauthorized");
                Acks.Add(new Dictionary<string, object> { { "announcement_id", c.Get("announcement_id") }, { "device_hash", c.Str("device_hash") } });
                return Ok(new Dictionary<string, object> { { "ok", true } });
            });
            Post("/device-commands/poll", c =>
            {
                if (SessionOf(c) == null) return Fail(401, "unauthorized");
                int limit; if (!int.TryParse(c.Str("limit"), out limit) || limit <= 0) limit = 10;
                // Each open command of this PC is leased to the caller with a fresh token.
                var leased = Commands.Where(x => x.DeviceHash == c.Str("device_hash") && (x.Status == "queued" || x.Status == "leased")).Take(limit).ToList();
                foreach (var x in leased) { x.LeaseToken = Secret(16); x.Status = "leased"; }
                return Ok(new Dictionary<string, object> { { "ok", true }, { "commands", leased.Select(x => (object)new Dictionary<string, object> { { "id", x.Id }, { "lease_token", x.LeaseToken }, { "public_id", "JOB-" + x.Id }, { "job_type", x.JobType } }).ToArray() } });
            });
            Post("/device-commands/update-v2", c => UpdateCommand(c, true));
            Post("/device-commands/update", c => UpdateCommand(c, false));
        }

        Reply UpdateCommand(Call c, bool leased)
        {
            if (SessionOf(c) == null) return Fail(401, "unauthorized");
            var command = Commands.FirstOrDefault(x => x.Id.ToString() == c.Str("job_id") && x.DeviceHash == c.Str("device_hash"));
            if (command == null) return Fail(404, "not_found");
            if (leased && (command.LeaseToken.Length == 0 || command.LeaseToken != c.Str("lease_token"))) return Fail(409, "command_lease_invalid");
            if (!new[] { "accepted", "running", "rejected", "succeeded", "failed" }.Contains(c.Str("status"))) return Fail(400, "invalid_status");
            command.Status = c.Str("status");
            var update = new Dictionary<string, object>(c.Body); update["endpoint"] = leased ? "update-v2" : "update"; command.Updates.Add(update);
            return Ok(new Dictionary<string, object> { { "ok", true } });
        }
    }
}
