// ElbeVioServer, sign-in area: a stand-in for the account service (registration, e-mail verification,
// sign-in with optional second factor). Mail is not sent: each code lands in Outbox, where a test reads it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElbeVio.Stubs
{
    public sealed partial class ElbeVioServer
    {
        public sealed class Account { public long Id; public string Email, Name, Role = "user", PasswordHash, Code = ""; public bool Verified, TwoFactor; public DateTime CodeExpires; }
        public sealed class Session { public string Token, DeviceHash; public Account Account; public DateTime Created; }
        public sealed class Mail { public string To, Purpose, Code; }
        public readonly List<Account> Accounts = new List<Account>();
        public readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        public readonly List<Mail> Outbox = new List<Mail>();

        /// <summary>The session of the call's bearer token, or null when the token is missing or unknown.</summary>
        Session SessionOf(Call c) { Session session; return Sessions.TryGetValue(c.Token, out session) ? session : null; }
    }
}
