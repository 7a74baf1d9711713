// ElbeVioServer, telemetry area: a stand-in for the event journal, event, metrics and action-record service.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElbeVio.Stubs
{
    public sealed partial class ElbeVioServer
    {
        /// <summary>Journal events by event_id, each with the id of the account that sent it.</summary>
        public readonly Dictionary<string, Dictionary<string, object>> Journal = new Dictionary<string, Dictionary<string, object>>();
        public readonly List<Dictionary<string, object>> Events = new List<Dictionary<string, object>>();
        public readonly List<Dictionary<string, object>> Metrics = new List<Dictionary<string, object>>();
        /// <summary>Actions by the action_id the server gave them.</summary>
        public readonly Dictionary<string, Dictionary<string, object>> Actions = new Dictionary<string, Dictionary<string, object>>();
        static readonly string[] JournalStates = { "started", "running", "completed", "partial", "failed", "cancelled", "denied", "active", "restored" };

        void MapTelemetry()
        {
            Post("/client/journal", c =>
            {
                var session = SessionOf(c);
                if (session == null) return Fail(401, "unauthorized");
                var accepted = new List<string>(); var rejected = new List<string>();
                foreach (var item in (c.Get("events") as IEnumerable ?? new object[0]).OfType<Dictionary<string, object>>())
                {
                    string id = Text(item, "event_id"); DateTime when;
                    // An event is kept once: a repeat of a stored id is accepted again so that the client deletes its copy.
                    bool valid = Regex.IsMatch(id, "^[A-Za-z0-9-]{1,64}$") && Regex.IsMatch(Text(item, "event_type"), "^[a-z][a-z0-9_.-]{0,80}$") && JournalStates.Contains(Text(item, "status"))
                        && DateTime.TryParse(Text(item, "occurred_at"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when);
                    if (!valid) { rejected.Add(id); continue; }
                    if (!Journal.ContainsKey(id)) { Journal[id] = new Dictionary<string, object>(item); Journal[id]["account_id"] = session.Account.Id; Journal[id]["device_hash"] = c.Str("device_hash"); }
                    accepted.Add(id);
                }
                return Ok(new Dictionary<string, object> { { "ok", true }, { "accepted", accepted }, { "rejected", rejected } });
            });
            Post("/events", c =>
            {
                if (c.Str("event_type").Length == 0) return Fail(400, "invalid_event");
                var stored = Stored(c); stored["id"] = NextId(); Events.Add(stored);
                return Ok(new Dictionary<string, object> { { "ok", true }, { "id", stored["id"] } });
            });
            Post("/metrics", c =>
            {
                if (!(c.Get("metrics") is Dictionary<string, object>)) return Fail(400, "invalid_metrics");
                Metrics.Add(Stored(c));
                return Ok(new Dictionary<string, object> { { "ok", true } });
            });
            Post("/actions/record", c =>
            {
                if (c.Str("action_type").Length == 0) return Fail(400, "invalid_action");
                // A known id updates that action; any other id starts a new one under an id of the server's own.
                Dictionary<string, object> action;
                if (!Actions.TryGetValue(c.Str("action_id"), out action))
                {
                    action = new Dictionary<string, object> { { "action_id", "ACT-" + NextId().ToString("D6", CultureInfo.InvariantCulture) }, { "client_action_id", c.Str("action_id") } };
                    Actions[(string)action["action_id"]] = action;
                }
                foreach (var item in Stored(c)) if (item.Key != "action_id") action[item.Key] = item.Value;
                return Ok(new Dictionary<string, object> { { "ok", true }, { "action_id", action["action_id"] } });
            });
        }

        static string Text(Dictionary<string, object> row, string key) { object value; return row.TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : ""; }
        /// <summary>The call's body as stored, with the account of its session (0 without one) and the time it arrived.</summary>
        Dictionary<string, object> Stored(Call c)
        {
            var session = SessionOf(c);
            var stored = new Dictionary<string, object>(c.Body); stored["account_id"] = session == null ? 0 : session.Account.Id; stored["received_at"] = DateTime.UtcNow.ToString("o");
            return stored;
        }
    }
}
