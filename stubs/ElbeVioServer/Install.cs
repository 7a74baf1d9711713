// ElbeVioServer, install area: a stand-in for the driver install service (plan quota, single-use install
// permits, operation records, per-item results and the install journal; the install report goes to
// /reports of the diagnostics area). The plan allowance is billing: an account has none (every check and
// reservation is refused) until a test's own call grants it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElbeVio.Stubs
{
    public sealed partial class ElbeVioServer
    {
        public sealed class Permit { public string Id, Operation, DriverId, DeviceHash, State; public long AccountId; }
        /// <summary>Install permits by public id; states reserved, started, installed, failed, cancelled.</summary>
        public readonly Dictionary<string, Permit> Permits = new Dictionary<string, Permit>();
        /// <summary>Operation records by operation_id: every stage posted, in order.</summary>
        public readonly Dictionary<string, List<Dictionary<string, object>>> Operations = new Dictionary<string, List<Dictionary<string, object>>>();
        /// <summary>Per-item results as posted to /drivers/items/result; the journal copy goes to InstallJournal.</summary>
        public readonly List<Dictionary<string, object>> ItemResults = new List<Dictionary<string, object>>(), InstallJournal = new List<Dictionary<string, object>>();
        /// <summary>Every worker authorisation asked for, with the answer given.</summary>
        public readonly List<Dictionary<string, object>> WorkerChecks = new List<Dictionary<string, object>>();
        readonly Dictionary<long, int> allowance = new Dictionary<long, int>();

        /// <summary>A test's own step: the account's plan allows this many driver installs a month.</summary>
        public void GrantDriverInstalls(string email, int count) { lock (Gate) allowance[AccountOf(email).Id] = count; }

        /// <summary>Installs still allowed: the allowance less the permits installed, started or held this period.</summary>
        int Remaining(Session session)
        {
            int granted; allowance.TryGetValue(session.Account.Id, out granted);
            return Math.Max(0, granted - Permits.Values.Count(p => p.AccountId == session.Account.Id && (p.State == "reserved" || p.State == "started" || p.State == "installed")));
        }
        static string ResetsAt() { var now = DateTime.UtcNow; return new DateTime(now.Year, now.Month, 1).AddMonths(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        static IEnumerable<string> Texts(object list) { return (list as IEnumerable ?? new object[0]).OfType<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)); }

        void MapInstall()
        {
            Post("/drivers/quota/check", c =>
            {
                var session = SessionOf(c);
                if (session == null) return Fail(401, "unauthorized");
                int requested; int remaining = Remaining(session);
                if (!int.TryParse(c.Str("requested_count"), out requested) || requested < 1) return Fail(400, "invalid_count");
                var answer = new Dictionary<string, object> { { "ok", true }, { "allowed", requested <= remaining }, { "remaining", remaining }, { "resets_at", ResetsAt() } };
                if (requested > remaining) answer["message"] = "Лимит установок драйверов по тарифу исчерпан.";
                return Ok(answer);
            });
            Post("/drivers/permits/reserve", c =>
            {
                var session = SessionOf(c);
                if (session == null) return Fail(401, "unauthorized");
                var ids = Texts(c.Get("driver_ids")).ToList();
                if (c.Str("operation_id").Length == 0 || ids.Count == 0 || ids.Any(id => !id.StartsWith("DRV-", StringComparison.OrdinalIgnoreCase))) return Fail(400, "invalid_reservation");
                if (ids.Count > Remaining(session)) return Ok(new Dictionary<string, object> { { "ok", true }, { "allowed", false }, { "remaining", Remaining(session) }, { "message", "Лимит установок драйверов по тарифу исчерпан." } });
                var issued = ids.Distinct().Select(id => new Permit { Id = "PRM-" + NextId().ToString("D6", CultureInfo.InvariantCulture), Operation = c.Str("operation_id"), DriverId = id, DeviceHash = c.Str("device_hash"), State = "reserved", AccountId = session.Account.Id }).ToList();
                foreach (var permit in issued) Permits[permit.Id] = permit;
                return Ok(new Dictionary<string, object> { { "ok", true }, { "allowed", true }, { "permits", issued.Select(p => new Dictionary<string, object> { { "driver_public_id", p.DriverId }, { "public_id", p.Id }, { "state", p.State } }).ToArray() } });
            });
            Post("/drivers/permits/update", c =>
            {
                var session = SessionOf(c); Permit permit;
                if (session == null) return Fail(401, "unauthorized");
                if (!Permits.TryGetValue(c.Str("permit_id"), out permit) || permit.AccountId != session.Account.Id) return Fail(404, "permit_not_found");
                string state = c.Str("state");
                // A permit starts once, from reserved, and ends once, from started.
                bool valid = state == "started" ? permit.State == "reserved" : (state == "installed" || state == "failed") && permit.State == "started";
                if (!valid) return Fail(409, "invalid_permit_state");
                permit.State = state;
                return Ok(new Dictionary<string, object> { { "ok", true }, { "permit_id", permit.Id }, { "state", state } });
            });
            Post("/drivers/permits/cancel", c =>
            {
                var session = SessionOf(c);
                if (session == null) return Fail(401, "unauthorized");
                var cancelled = Texts(c.Get("permit_ids")).Where(id => Permits.ContainsKey(id) && Permits[id].AccountId == session.Account.Id && Permits[id].State == "reserved").ToList();
                foreach (var id in cancelled) Permits[id].State = "cancelled";
                return Ok(new Dictionary<string, object> { { "ok", true }, { "cancelled", cancelled.ToArray() } });
            });
            Post("/drivers/permits/worker", c =>
            {
                var session = SessionOf(c);
                if (session == null) return Fail(401, "unauthorized");
                // The worker may install exactly what the operation started: each identity must be the update
                // identity (windows_update) or package hash (verified_package) of an item whose permit is started.
                string operation = c.Str("operation_id"), key = c.Str("mode") == "verified_package" ? "package_sha256" : "update_identity";
                var started = Permits.Values.Where(p => p.AccountId == session.Account.Id && p.Operation == operation && p.State == "started").Select(p => p.DriverId).ToList();
                var known = ItemResults.Where(r => Convert.ToString(r["operation_id"]) == operation && started.Contains(Convert.ToString(r["driver_id"]))).Select(r => Convert.ToString(((Dictionary<string, object>)r["details"])[key])).ToList();
                var identities = Texts(c.Get("identities")).ToList();
                bool allowed = identities.Count > 0 && identities.All(id => known.Contains(id, StringComparer.OrdinalIgnoreCase));
                WorkerChecks.Add(new Dictionary<string, object> { { "operation_id", operation }, { "mode", c.Str("mode") }, { "identities", identities }, { "allowed", allowed } });
                return Ok(new Dictionary<string, object> { { "ok", true }, { "allowed", allowed } });
            });
            Post("/operations", c =>
            {
                if (SessionOf(c) == null) return Fail(401, "unauthorized");
                if (c.Str("operation_id").Length == 0 || c.Str("stage").Length == 0) return Fail(400, "invalid_operation");
                List<Dictionary<string, object>> stages;
                if (!Operations.TryGetValue(c.Str("operation_id"), out stages)) Operations[c.Str("operation_id")] = stages = new List<Dictionary<string, object>>();
                stages.Add(Stored(c));
                return Ok(new Dictionary<string, object> { { "ok", true } });
            });
            Post("/drivers/items/result", c => ItemResult(c, ItemResults));
            Post("/driver-install/journal", c => ItemResult(c, InstallJournal));
        }

        Reply ItemResult(Call c, List<Dictionary<string, object>> into)
        {
            if (SessionOf(c) == null) return Fail(401, "unauthorized");
            if (c.Str("driver_id").Length == 0 || c.Str("operation_id").Length == 0 || c.Str("state").Length == 0 || !(c.Get("details") is Dictionary<string, object>)) return Fail(400, "invalid_result");
            into.Add(Stored(c));
            return Ok(new Dictionary<string, object> { { "ok", true } });
        }
    }
}
