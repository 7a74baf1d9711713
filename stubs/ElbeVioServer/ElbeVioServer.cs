// ElbeVioServer: a stand-in for the servers ElbeVio talks to, which can't be had here (the account, licence
// and telemetry API https://license-server.example/api/v1, and the other hosts the tests point at it). It is
// a plain HttpListener bound to 127.0.0.1 on a free port with in-memory state, started by the tests in their
// own process; tests redirect the program's https hosts to it with WebRequest.RegisterPrefix, so the
// program keeps its addresses. The redirect sends https://HOST/PATH to http://127.0.0.1:PORT/HOST/PATH.
// It does the work from each request (stores what it is sent, answers from what it stored, derives ids).
// The licence part always refuses: it never produces a lease, and no call or setting makes it grant one.
//
// How an area adds its endpoints (one file per area, stubs/ElbeVioServer/<Area>.cs, no edit of this file):
//
//     public sealed partial class ElbeVioServer
//     {
//         readonly List<Dictionary<string, object>> tickets = new List<Dictionary<string, object>>(); // the area's state
//         void MapSupport()                       // every parameterless private "Map..." method runs once at start
//         {
//             Post("/support/tickets", c =>       // a path starting with "/" is under https://license-server.example/api/v1
//             {
//                 var session = SessionOf(c);     // the session of the bearer token (c.Token), or null (see Auth.cs)
//                 if (session == null) return Fail(401, "unauthorized");
//                 var ticket = new Dictionary<string, object> { { "id", NextId() }, { "title", c.Str("title") }, { "account_id", session.Account.Id } };
//                 tickets.Add(ticket);
//                 return Ok(new Dictionary<string, object> { { "ok", true }, { "ticket", ticket } });
//             });
//             Get("/support/tickets/{id}", c => ...c.Args["id"]...);     // {name} matches one path segment
//             Get("https://service.example/api/v1/health", c => ...);   // another host: give the full address
//         }
//     }
//
// In a handler, c is the Call: c.Body (the parsed JSON object, empty when there is none), c.Str("key") and
// c.Get("key") to read a body field, c.Query["name"] for the query string, c.Token for the bearer token
// ("" without one), c.Headers, c.Args for {name} segments. Answer with Ok(body) (HTTP 200, JSON), with
// Fail(status, "error_code", extra) (JSON {"error": code, ...extra}, as LicenseClient.WebFailure reads it),
// or with new Reply { Status, Body, Headers }. Handlers run one at a time on the server's thread, so the
// state needs no locks; tests read it under lock (server.Gate). Unknown paths answer 404 "not_found".
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ElbeVio.Stubs
{
    public sealed partial class ElbeVioServer : IDisposable
    {
        public const string Api = "https://license-server.example/api/v1";
        public readonly object Gate = new object();
        public int Port { get; private set; }
        readonly HttpListener listener;
        readonly List<Route> routes = new List<Route>();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
        long lastId;

        public ElbeVioServer()
        {
            foreach (var map in GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Where(m => m.Name.StartsWith("Map", StringComparison.Ordinal) && m.GetParameters().Length == 0).OrderBy(m => m.Name)) map.Invoke(this, null);
            // A free port is asked of the system, then bound; another process may take it in between, so a few tries.
            for (int attempt = 0; ; attempt++)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
                listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
                try { listener.Start(); break; } catch (HttpListenerException) when (attempt < 5) { listener.Close(); }
            }
            new Thread(Serve) { IsBackground = true, Name = "ElbeVioServer" }.Start();
        }

        /// <summary>The local address that stands in for an address of the program, keeping its host as the first segment.</summary>
        public Uri Local(Uri original) { return new Uri("http://127.0.0.1:" + Port + "/" + original.Host + original.PathAndQuery); }

        public void Dispose() { try { listener.Close(); } catch { } }

        DateTime busyUntil = DateTime.MinValue;
        /// <summary>An overloaded server: every call answers 429 too_many_requests with Retry-After for the given seconds.</summary>
        public void Throttle(int seconds) { lock (Gate) busyUntil = DateTime.UtcNow.AddSeconds(seconds); }

        public sealed class Call
        {
            public string Method, Host, Path, Token = "";
            public NameValueCollection Query, Headers;
            public Dictionary<string, object> Body = new Dictionary<string, object>();
            public readonly Dictionary<string, string> Args = new Dictionary<string, string>();
            public object Get(string key) { object value; return Body.TryGetValue(key, out value) ? value : null; }
            public string Str(string key) { return Convert.ToString(Get(key), CultureInfo.InvariantCulture) ?? ""; }
        }
        public sealed class Reply { public int Status = 200; public object Body; public Dictionary<string, string> Headers = new Dictionary<string, string>(); }

        sealed class Route
        {
            public string Method, Host; public string[] Segments; public Func<Call, Reply> Handler;
            public bool Match(Call call)
            {
                var parts = call.Path.Trim('/').Split('/');
                if (Method != call.Method || !Host.Equals(call.Host, StringComparison.OrdinalIgnoreCase) || parts.Length != Segments.Length) return false;
                for (int i = 0; i < parts.Length; i++) if (!Segments[i].StartsWith("{") && Segments[i] != parts[i]) return false;
                for (int i = 0; i < parts.Length; i++) if (Segments[i].StartsWith("{")) call.Args[Segments[i].Trim('{', '}')] = Uri.UnescapeDataString(parts[i]);
                return true;
            }
        }

        void Get(string route, Func<Call, Reply> handler) { On("GET", route, handler); }
        void Post(string route, Func<Call, Reply> handler) { On("POST", route, handler); }
        void On(string method, string route, Func<Call, Reply> handler)
        {
            var uri = new Uri(route.StartsWith("/", StringComparison.Ordinal) ? Api + route : route);
            routes.Add(new Route { Method = method, Host = uri.Host, Segments = uri.AbsolutePath.Trim('/').Split('/'), Handler = handler });
        }

        static Reply Ok(object body) { return new Reply { Body = body }; }
        static Reply Fail(int status, string error, Dictionary<string, object> extra = null)
        {
            var body = new Dictionary<string, object> { { "ok", false }, { "error", error } };
            if (extra != null) foreach (var item in extra) body[item.Key] = item.Value;
            return new Reply { Status = status, Body = body };
        }
        /// <summary>A new id, unique within this server.</summary>
        long NextId() { return Interlocked.Increment(ref lastId); }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; }
                try { Answer(context); } catch { try { context.Response.Abort(); } catch { } }
            }
        }

        void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath.TrimStart('/'); int slash = path.IndexOf('/');
            var call = new Call { Method = request.HttpMethod, Host = slash < 0 ? path : path.Substring(0, slash), Path = slash < 0 ? "/" : path.Substring(slash), Query = request.QueryString, Headers = request.Headers };
            string auth = request.Headers["Authorization"] ?? "";
            if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) call.Token = auth.Substring(7).Trim();
            Reply reply;
            lock (Gate)
            {
                string text; using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                try { if (text.Trim().Length > 0) call.Body = json.Deserialize<Dictionary<string, object>>(text) ?? call.Body; reply = null; }
                catch (Exception) { reply = Fail(400, "invalid_json"); }
                if (reply == null && DateTime.UtcNow < busyUntil) { reply = Fail(429, "too_many_requests"); reply.Headers["Retry-After"] = Math.Max(1, (int)Math.Ceiling((busyUntil - DateTime.UtcNow).TotalSeconds)).ToString(CultureInfo.InvariantCulture); }
                try
                {
                    var route = routes.FirstOrDefault(r => r.Match(call));
                    if (reply == null) reply = route == null ? Fail(404, "not_found") : route.Handler(call);
                }
                catch (Exception ex) { reply = Fail(500, "server_error", new Dictionary<string, object> { { "message", ex.Message } }); }
            }
            var response = context.Response;
            response.StatusCode = reply.Status; response.ContentType = "application/json; charset=utf-8";
            foreach (var header in reply.Headers) response.Headers[header.Key] = header.Value;
            byte[] raw = Encoding.UTF8.GetBytes(json.Serialize(reply.Body ?? new Dictionary<string, object>()));
            response.ContentLength64 = raw.Length; response.OutputStream.Write(raw, 0, raw.Length); response.Close();
        }
    }
}
