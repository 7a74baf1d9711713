// ElbeVioServer, diagnostics area: a stand-in for the diagnostic runs, the report store and the device
// preferences of the account API, the public health probe of the service host, and a plain stand-in for
// its assistant and of the health explanation (an AI service is not rebuilt here: both answer from what
// they were sent).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElbeVio.Stubs
{
    public sealed partial class ElbeVioServer
    {
        /// <summary>Diagnostic runs by diagnostic_id, with every update they received.</summary>
        public readonly Dictionary<string, Dictionary<string, object>> Diagnostics = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>Reports by report_id.</summary>
        public readonly Dictionary<string, Dictionary<string, object>> Reports = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>Preferences by device hash.</summary>
        public readonly Dictionary<string, Dictionary<string, object>> Preferences = new Dictionary<string, Dictionary<string, object>>();

        void MapDiagnostics()
        {
            Post("/diagnostics/start", c =>
            {
                if (SessionOf(c) == null) return Fail(401, "unauthorized");
                var run = Stored(c); string id = "DIAG-" + NextId().ToString("D6", CultureInfo.InvariantCulture);
                run["diagnostic_id"] = id; run["status"] = "started"; run["updates"] = new List<object>(); Diagnostics[id] = run;
                return Ok(new Dictionary<string, object> { { "ok", true }, { "diagnostic_id", id } });
            });
            Post("/diagnostics/update", c =>
            {
                Dictionary<string, object> run;
                if (SessionOf(c) == null) return Fail(401, "unauthorized");
                if (!Diagnostics.TryGetValue(c.Str("diagnostic_id"), out run)) return Fail(404, "diagnostic_not_found");
                ((List<object>)run["updates"]).Add(Stored(c)); run["status"] = c.Str("status"); run["progress"] = c.Get("progress");
                return Ok(new Dictionary<string, object> { { "ok", true }, { "diagnostic_id", run["diagnostic_id"] }, { "status", run["status"] } });
            });
            Post("/reports", c =>
            {
                var session = SessionOf(c);
                if (session == null) return Fail(401, "unauthorized");
                if (!(c.Get("report") is Dictionary<string, object>)) return Fail(400, "invalid_report");
                var report = Stored(c); string id = "REPORT-" + NextId().ToString("D6", CultureInfo.InvariantCulture);
                report["report_id"] = id; report["account_id"] = session.Account.Id; Reports[id] = report;
                return Ok(new Dictionary<string, object> { { "ok", true }, { "report_id", id } });
            });
            Post("/preferences", c =>
            {
                if (SessionOf(c) == null) return Fail(401, "unauthorized");
                if (c.Str("device_hash").Length == 0) return Fail(400, "device_required");
                Preferences[c.Str("device_hash")] = Stored(c);
                return Ok(new Dictionary<string, object> { { "ok", true }, { "preferences", Preferences[c.Str("device_hash")] } });
            });
            Get("https://service.example/api/v1/health", c => Ok(new Dictionary<string, object> { { "ok", true }, { "time", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) } }));
            Post("/ai/health", c =>
            {
                if (SessionOf(c) == null) return Fail(401, "unauthorized", new Dictionary<string, object> { { "message", "Войдите в ElbeVio." } });
                var indexes = c.Get("health_indexes") as Dictionary<string, object>;
                if (indexes == null) return Fail(400, "health_required");
                var lines = indexes.OrderBy(x => x.Key).Select(x => x.Key + ": " + Text((Dictionary<string, object>)x.Value, "status")).ToList();
                var device = c.Get("device_context") as Dictionary<string, object>;
                if (device != null) lines.Add("CPU: " + Text(device, "cpu") + " · GPU: " + Text(device, "gpu"));
                return Ok(new Dictionary<string, object> { { "answer", c.Str("overall") + ". " + c.Str("summary") + "\n" + string.Join("\n", lines) }, { "request_id", "AI-" + NextId().ToString("D6", CultureInfo.InvariantCulture) } });
            });
            Post("https://service.example/api/v1/assistant/chat", c =>
            {
                if (SessionOf(c) == null) return Fail(401, "unauthorized", new Dictionary<string, object> { { "message", "Войдите в ElbeVio." } });
                var messages = (c.Get("messages") as IEnumerable ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
                if (messages.Count == 0) return Fail(400, "empty_question", new Dictionary<string, object> { { "message", "Нет вопроса." } });
                var health = c.Get("health") as Dictionary<string, object>;
                string answer = "Вопрос: " + Text(messages.Last(), "content") + (health == null ? "" : "\nПолучены показатели: " + string.Join(", ", health.Keys.OrderBy(k => k)));
                return Ok(new Dictionary<string, object> { { "mode", "knowledge" }, { "answer", answer }, { "request_id", "AI-" + NextId().ToString("D6", CultureInfo.InvariantCulture) } });
            });
        }
    }
}
