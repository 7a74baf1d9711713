// ElbeVioServer, support area: a stand-in for the support desk of the license server (tickets, live chat
// conversations with attachments, and the remote "safe actions" a specialist asks of a PC). No specialist
// desk sits behind it: a specialist's messages, remote requests and actions are entries in its public state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeVio.Stubs
{
    public sealed partial class ElbeVioServer
    {
        public sealed class Conversation { public long Id; public Account Account; public string DeviceHash, Subject, Category, Status = "open", CloseReason = ""; public Dictionary<string, object> Context; public readonly List<Dictionary<string, object>> Messages = new List<Dictionary<string, object>>(); public Dictionary<string, object> Remote; }
        public sealed class RemoteAction { public long Id; public string DeviceHash, Type, State = "pending"; public object Result; }
        public readonly List<Dictionary<string, object>> Tickets = new List<Dictionary<string, object>>();
        public readonly List<Conversation> Conversations = new List<Conversation>();
        public readonly List<Dictionary<string, object>> Attachments = new List<Dictionary<string, object>>();
        public readonly List<RemoteAction> RemoteActions = new List<RemoteAction>();

        Dictionary<string, object> Message(string role, string name, string body) { return new Dictionary<string, object> { { "id", NextId() }, { "sender_role", role }, { "sender_name", name }, { "body", body }, { "created_at", DateTime.UtcNow.ToString("s") + "Z" } }; }

        void MapSupport()
        {
            Post("/support/tickets", c =>
            {
                var me = SessionOf(c); if (me == null) return Fail(401, "unauthorized");
                if (c.Str("subject").Trim().Length == 0 || c.Str("category").Trim().Length == 0) return Fail(400, "invalid_ticket");
                var ticket = new Dictionary<string, object>(c.Body); ticket["ticket_id"] = NextId(); ticket["account_id"] = me.Account.Id; ticket["status"] = "open"; Tickets.Add(ticket);
                return Ok(new Dictionary<string, object> { { "ok", true }, { "ticket_id", ticket["ticket_id"] } });
            });
            Post("/support/conversations/start", c =>
            {
                var me = SessionOf(c); if (me == null) return Fail(401, "unauthorized");
                var conversation = new Conversation { Id = NextId(), Account = me.Account, DeviceHash = c.Str("device_hash"), Subject = c.Str("subject"), Category = c.Str("category"), Context = c.Get("context") as Dictionary<string, object> };
                Conversations.Add(conversation);
                return Ok(new Dictionary<string, object> { { "ok", true }, { "conversation_id", conversation.Id } });
            });
            Get("/support/conversations/poll", c =>
            {
                var conversation = Mine(c, c.Query["conversation_id"]); if (conversation == null) return Fail(404, "not_found");
                long after; long.TryParse(c.Query["after_id"], out after);
                return Ok(new Dictionary<string, object> { { "ok", true }, { "messages", conversation.Messages.Where(m => Convert.ToInt64(m["id"]) > after).Cast<object>().ToArray() },
                    { "conversation", new Dictionary<string, object> { { "status", conversation.Status }, { "close_reason", conversation.CloseReason } } }, { "specialists_online", 0 }, { "remote_session", conversation.Remote } });
            });
            Post("/support/messages/send", c =>
            {
                var conversation = Mine(c, c.Str("conversation_id")); if (conversation == null) return Fail(404, "not_found");
                if (conversation.Status == "closed") return Fail(409, "conversation_closed");
                if (c.Str("body").Trim().Length == 0) return Fail(400, "empty_message");
                var message = Message("user", conversation.Account.Name, c.Str("body")); conversation.Messages.Add(message);
                return Ok(new Dictionary<string, object> { { "ok", true }, { "message_id", message["id"] } });
            });
            Post("/support/attachments", c =>
            {
                var conversation = Mine(c, c.Str("conversation_id")); if (conversation == null) return Fail(404, "not_found");
                byte[] bytes; try { bytes = Convert.FromBase64String(c.Str("content_base64")); } catch (FormatException) { return Fail(400, "invalid_attachment"); }
                long id = NextId(); Attachments.Add(new Dictionary<string, object> { { "attachment_id", id }, { "conversation_id", conversation.Id }, { "file_name", c.Str("file_name") }, { "mime_type", c.Str("mime_type") }, { "size", bytes.Length } });
                conversation.Messages.Add(Message("user", conversation.Account.Name, "Вложение: " + c.Str("file_name") + " (" + bytes.Length + " байт)"));
                return Ok(new Dictionary<string, object> { { "ok", true }, { "attachment_id", id } });
            });
            Post("/support/remote/consent", c =>
            {
                var conversation = RemoteOf(c); if (conversation == null) return Fail(404, "not_found");
                var scopes = (c.Get("scopes") as System.Collections.IEnumerable ?? new object[0]).Cast<object>().Select(Convert.ToString).ToArray();
                if (scopes.Length == 0) return Fail(400, "invalid_scopes");
                conversation.Remote["state"] = "consented"; conversation.Remote["consented_scopes_json"] = "[\"" + string.Join("\",\"", scopes) + "\"]";
                return Ok(new Dictionary<string, object> { { "ok", true } });
            });
            Post("/support/remote/revoke", c =>
            {
                var conversation = RemoteOf(c); if (conversation == null) return Fail(404, "not_found");
                conversation.Remote = null;
                foreach (var action in RemoteActions.Where(a => a.DeviceHash == conversation.DeviceHash && a.State == "pending")) action.State = "declined";
                return Ok(new Dictionary<string, object> { { "ok", true } });
            });
            Get("/support/remote/actions", c =>
            {
                if (SessionOf(c) == null) return Fail(401, "unauthorized");
                var list = RemoteActions.Where(a => a.DeviceHash == c.Query["device_hash"] && a.State == "pending").Select(a => (object)new Dictionary<string, object> { { "id", a.Id }, { "action_type", a.Type }, { "agent_name", "Специалист" } }).ToArray();
                return Ok(new Dictionary<string, object> { { "ok", true }, { "actions", list } });
            });
            Post("/support/remote/action-result", c =>
            {
                if (SessionOf(c) == null) return Fail(401, "unauthorized");
                var action = RemoteActions.FirstOrDefault(a => a.Id.ToString() == c.Str("action_id")); if (action == null) return Fail(404, "not_found");
                action.State = c.Str("state"); action.Result = c.Get("result");
                return Ok(new Dictionary<string, object> { { "ok", true } });
            });
        }

        /// <summary>The caller's own conversation with the given id, or null.</summary>
        Conversation Mine(Call c, string id) { var me = SessionOf(c); return me == null ? null : Conversations.FirstOrDefault(x => x.Id.ToString() == id && x.Account == me.Account); }
        Conversation RemoteOf(Call c) { var me = SessionOf(c); return me == null ? null : Conversations.FirstOrDefault(x => x.Account == me.Account && x.Remote != null && Convert.ToString(x.Remote["session_key"]) == c.Str("session_key")); }
    }
}
