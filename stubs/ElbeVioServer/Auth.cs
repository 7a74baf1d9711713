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

        /// <summary>A test's own step: the account must give a mailed one-time code at each sign-in.</summary>
        public void RequireTwoFactor(string email) { lock (Gate) AccountOf(email).TwoFactor = true; }

        void MapAuth()
        {
            Post("/auth/register", c =>
            {
                string email = c.Str("email").Trim().ToLowerInvariant(), name = c.Str("name").Trim(), password = c.Str("password");
                if (name.Length == 0 || email.IndexOf('@') < 1 || email.IndexOf('.', email.IndexOf('@')) < 0 || password.Length < 8) return Fail(400, "invalid_registration");
                if (AccountOf(email) != null) return Fail(409, "email_exists");
                var account = new Account { Id = NextId(), Email = email, Name = name, PasswordHash = Hash(email, password) };
                Accounts.Add(account); SendCode(account, "verify-email");
                return Ok(new Dictionary<string, object> { { "ok", true }, { "verification_required", true }, { "email", email } });
            });
            Post("/auth/login", c =>
            {
                var account = SignIn(c);
                if (account == null) return Fail(401, "invalid_credentials");
                if (!account.Verified) return Fail(403, "email_not_verified", new Dictionary<string, object> { { "verification_required", true } });
                if (account.TwoFactor)
                {
                    if (c.Str("two_factor_code").Length == 0) { SendCode(account, "two-factor"); return Fail(401, "two_factor_required", new Dictionary<string, object> { { "two_factor_required", true } }); }
                    if (!TakeCode(account, c.Str("two_factor_code"))) return Fail(401, "invalid_or_expired_code");
                }
                return Ok(Open(account, c));
            });
            Post("/auth/verify-email", c =>
            {
                var account = SignIn(c);
                if (account == null) return Fail(401, "invalid_credentials");
                if (account.Verified) return Fail(409, "already_verified");
                if (!TakeCode(account, c.Str("code"))) return Fail(400, "invalid_or_expired_code");
                account.Verified = true;
                return Ok(Open(account, c));
            });
            Post("/auth/resend-verification", c =>
            {
                var account = SignIn(c);
                if (account == null) return Fail(401, "invalid_credentials");
                if (account.Verified) return Fail(409, "already_verified");
                SendCode(account, "verify-email");
                return Ok(new Dictionary<string, object> { { "ok", true } });
            });
        }

        Account AccountOf(string email) { return Accounts.FirstOrDefault(a => a.Email == (email ?? "").Trim().ToLowerInvariant()); }
        Account SignIn(Call c) { var account = AccountOf(c.Str("email")); return account != null && account.PasswordHash == Hash(account.Email, c.Str("password")) ? account : null; }
        static string Hash(string email, string password) { using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(email + "\n" + password))); }
        static string Secret(int bytes) { var raw = new byte[bytes]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw); return BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant(); }
        /// <summary>A new six-digit code, valid for 15 minutes; it replaces the previous one.</summary>
        void SendCode(Account account, string purpose)
        {
            account.Code = (Convert.ToUInt32(Secret(4), 16) % 1000000).ToString("D6"); account.CodeExpires = DateTime.UtcNow.AddMinutes(15);
            Outbox.Add(new Mail { To = account.Email, Purpose = purpose, Code = account.Code });
        }
        bool TakeCode(Account account, string code)
        {
            if (account.Code.Length == 0 || code.Trim() != account.Code || DateTime.UtcNow > account.CodeExpires) return false;
            account.Code = ""; return true;
        }
        /// <summary>A new session bound to the device that signed in: its token and the user object.</summary>
        Dictionary<string, object> Open(Account account, Call c)
        {
            var session = new Session { Token = Secret(32), DeviceHash = c.Str("device_hash"), Account = account, Created = DateTime.UtcNow };
            Sessions[session.Token] = session;
            return new Dictionary<string, object> { { "ok", true }, { "token", session.Token }, { "user", new Dictionary<string, object> { { "id", account.Id }, { "email", account.Email }, { "role", account.Role }, { "display_name", account.Name } } } };
        }

        /// <summary>The session of the call's bearer token, or null when the token is missing or unknown.</summary>
        Session SessionOf(Call c) { Session session; return Sessions.TryGetValue(c.Token, out session) ? session : null; }
    }
}
