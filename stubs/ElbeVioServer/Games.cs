// ElbeVioServer, games area: a stand-in for the games catalogue (list, play, save, entries) and the
// running-game analysis upload. The catalogue is what an administrator published (PublishGame, a
// test's own step); saved games and plays become the entries that owners and hardware labs read.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeVio.Stubs
{
    public sealed partial class ElbeVioServer
    {
        public readonly List<Dictionary<string, object>> Games = new List<Dictionary<string, object>>();
        public readonly List<Dictionary<string, object>> GameEntries = new List<Dictionary<string, object>>();
        /// <summary>Uploaded running-game analyses by the report id the server gave them.</summary>
        public readonly Dictionary<string, Dictionary<string, object>> GameReports = new Dictionary<string, Dictionary<string, object>>();

        /// <summary>A test's own step: an administrator publishes a game in the catalogue.</summary>
        public void PublishGame(string slug, string name, string description, string executable)
        {
            lock (Gate) Games.Add(new Dictionary<string, object> { { "slug", slug }, { "name", name }, { "description", description }, { "category", "Игры" }, { "official_url", "" }, { "executable", executable } });
        }

        void MapGames()
        {
            Get("/games", c => SessionOf(c) == null ? Fail(401, "unauthorized") : Ok(new Dictionary<string, object> { { "ok", true }, { "games", Games } }));
            Post("/games/play", c =>
            {
                var session = SessionOf(c);
                if (session == null) return Fail(401, "unauthorized");
                var game = Games.FirstOrDefault(g => (string)g["slug"] == c.Str("slug"));
                if (game == null) return Fail(404, "game_not_found");
                Entry((string)game["name"], "play", "Запуск", session.Account.Name + " · " + c.Str("device_hash"));
                return Ok(new Dictionary<string, object> { { "ok", true }, { "message", "Запуск учтён: " + game["name"] }, { "executable", game["executable"] } });
            });
            Post("/games/save", c =>
            {
                var session = SessionOf(c);
                if (session == null) return Fail(401, "unauthorized");
                if (!Lab(session)) return Fail(403, "forbidden");
                if (c.Str("slug").Length == 0 || c.Str("name").Trim().Length == 0) return Fail(400, "invalid_game");
                var entry = Entry(c.Str("name").Trim(), "saved_game", c.Str("name").Trim(), string.Join(" · ", new[] { c.Str("description"), c.Str("category"), c.Str("official_url") }.Where(x => x.Length > 0)));
                return Ok(new Dictionary<string, object> { { "ok", true }, { "message", "Игра сохранена, запись " + entry["id"] } });
            });
            Get("/games/entries", c =>
            {
                var session = SessionOf(c);
                if (session == null) return Fail(401, "unauthorized");
                return Lab(session) ? Ok(new Dictionary<string, object> { { "ok", true }, { "entries", GameEntries } }) : Fail(403, "forbidden");
            });
            Post("/game-analysis", c =>
            {
                var session = SessionOf(c);
                if (session == null) return Fail(401, "unauthorized");
                if (c.Str("game_name").Length == 0 || !(c.Get("report") is Dictionary<string, object>)) return Fail(400, "invalid_report");
                string id = "GA-" + NextId();
                GameReports[id] = new Dictionary<string, object>(c.Body) { { "account_id", session.Account.Id } };
                return Ok(new Dictionary<string, object> { { "ok", true }, { "report_id", id } });
            });
        }

        static bool Lab(Session session) { return session.Account.Role == "owner" || session.Account.Role == "hardware-lab"; }
        Dictionary<string, object> Entry(string gameTitle, string type, string title, string content)
        {
            var entry = new Dictionary<string, object> { { "id", NextId() }, { "game_title", gameTitle }, { "entry_type", type }, { "title", title }, { "content", content }, { "created_at", DateTime.UtcNow.ToString("o") } };
            GameEntries.Add(entry); return entry;
        }
    }
}
