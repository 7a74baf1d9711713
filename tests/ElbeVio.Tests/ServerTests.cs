/*
 * Drives LicenseClient, ClientUpdater, Journal714 and ClientTelemetry against the per-test server,
 * checking both client state and what the server recorded. No account here ever gets an active
 * licence, so every successful sign-in ends in ServerRejectedException carrying LicenceRefused
 * while the session token is kept. Verified and SaveSession set up state as an earlier run would
 * leave it: a verified account with no session, or a saved session cache. Every test assumes the
 * static client state starts signed out, as the base constructor leaves it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GarsaTor;
using Xunit;

namespace ElbeVio.Tests
{
    /// <summary>Sign-in, licence, release check, journal and action telemetry, through the program's own calls against the server stand-in.</summary>
    [Collection("ElbeVioServer")]
    public class ServerTests : ServerTest
    {
        const string Password = "correct horse 7";
        /// <summary>
        /// The message every accepted sign-in ends with here, since no licence is active for these
        /// accounts.
        /// </summary>
        const string LicenceRefused = "Лицензия или пробный период не активны.";
        /// <summary>
        /// The cache lives under Home, so each test has its own license.bin.
        /// </summary>
        string CachePath { get { return Path.Combine(Home, "GarsaTor", "license.bin"); } }

        /// <summary>An account registered and verified through the client; its session is then dropped.</summary>
        string Verified(string email)
        {
            // Registration mails a code; verifying with the newest code signs in and then hits the
            // licence refusal, after which the token and account ID are cleared so the caller
            // starts signed out.
            Assert.Throws<EmailVerificationNeededException>(() => LicenseClient.Register("Анна", email, Password));
            Assert.Throws<ServerRejectedException>(() => LicenseClient.VerifyEmail(email, Password, Server.Outbox.Last().Code));
            LicenseClient.Token = ""; LicenseClient.AccountId = 0;
            return email;
        }
        /// <summary>The session as the program saves it (LicenseClient.SaveCache), as a previous run left it.</summary>
        void SaveSession() { typeof(LicenseClient).GetMethod("SaveCache", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); Assert.True(File.Exists(CachePath)); }

        [Fact]
        public void RegistrationCapturesTheSessionAfterTheMailCodeThenTheLicenceIsRefused()
        {
            Assert.Throws<EmailVerificationNeededException>(() => LicenseClient.Register("Анна", "anna@mail.example", Password));
            // Until the mailed code is confirmed the client holds no token.
            Assert.Equal("", LicenseClient.Token);
            var mail = Server.Outbox.Single();
            Assert.Equal("anna@mail.example", mail.To);

            var refused = Assert.Throws<ServerRejectedException>(() => LicenseClient.VerifyEmail("anna@mail.example", Password, mail.Code));
            Assert.Equal(LicenceRefused, refused.Message);
            var session = Server.Sessions.Values.Single();
            // The client keeps the single session the server created, token and account ID alike.
            Assert.Equal(session.Token, LicenseClient.Token);
            Assert.Equal(session.Account.Id, LicenseClient.AccountId);
            Assert.Equal("Анна", LicenseClient.UserName);
            Assert.False(LicenseClient.Active);
            var check = Server.Checks.Single(x => x.Path.EndsWith("/license/status"));
            // The licence status request carried this machine's device hash.
            Assert.Equal(LicenseClient.DeviceHash(), check.DeviceHash);
        }

        [Fact]
        public void SignInCapturesANewSessionThenTheLicenceIsRefused()
        {
            Verified("boris@mail.example");
            var refused = Assert.Throws<ServerRejectedException>(() => LicenseClient.Login("boris@mail.example", Password));
            Assert.Equal(LicenceRefused, refused.Message);
            // One session comes from the verification in Verified and one from this Login, and the
            // client holds the newer one.
            Assert.Equal(2, Server.Sessions.Count);
            Assert.Equal(Server.Sessions.Values.Last().Token, LicenseClient.Token);
            Assert.False(LicenseClient.Active);
            // A wrong password gets a different message, so the licence refusal only comes after
            // the credentials are accepted.
            Assert.Equal("Неверный email или пароль.", Assert.Throws<ServerRejectedException>(() => LicenseClient.Login("boris@mail.example", "wrong password")).Message);
        }

        [Fact]
        public void KeyActivationIsRefusedAndTheLicenceStaysInactive()
        {
            Assert.Throws<ServerRejectedException>(() => LicenseClient.Login(Verified("vera@mail.example"), Password));
            var refused = Assert.Throws<ServerRejectedException>(() => LicenseClient.Activate("ELBE-0000-1111-2222"));
            Assert.Equal("Ключ не найден или отключён.", refused.Message);
            Assert.False(LicenseClient.Active);
            // The server received the key as the activate request's detail.
            Assert.Contains(Server.Checks, x => x.Path.EndsWith("/license/activate") && x.Detail == "ELBE-0000-1111-2222");
        }

        [Fact]
        public void SecondFactorIsAskedForAndTheMailedCodeSignsIn()
        {
            Server.RequireTwoFactor(Verified("gleb@mail.example"));
            // Without a code, Login throws TwoFactorNeededException and keeps no token; the code
            // mailed at that point, passed as the third argument, completes the sign-in.
            Assert.Throws<TwoFactorNeededException>(() => LicenseClient.Login("gleb@mail.example", Password));
            Assert.Equal("", LicenseClient.Token);
            Assert.Throws<ServerRejectedException>(() => LicenseClient.Login("gleb@mail.example", Password, Server.Outbox.Last().Code));
            Assert.Equal(Server.Sessions.Values.Last().Token, LicenseClient.Token);
        }

        [Fact]
        public void UnverifiedAccountIsAskedForTheMailCodeAndOnlyTheResentCodeCounts()
        {
            Assert.Throws<EmailVerificationNeededException>(() => LicenseClient.Register("Дина", "dina@mail.example", Password));
            string first = Server.Outbox.Last().Code;
            // Signing in to an unverified account asks for the mail code again.
            Assert.Throws<EmailVerificationNeededException>(() => LicenseClient.Login("dina@mail.example", Password));
            LicenseClient.ResendEmail("dina@mail.example", Password);
            string second = Server.Outbox.Last().Code;
            // After ResendEmail only the newest code counts; the first one gets the expired-code
            // message.
            Assert.Equal("Код неверный или истёк. Запросите новое письмо.", Assert.Throws<ServerRejectedException>(() => LicenseClient.VerifyEmail("dina@mail.example", Password, first)).Message);
            Assert.Equal(LicenceRefused, Assert.Throws<ServerRejectedException>(() => LicenseClient.VerifyEmail("dina@mail.example", Password, second)).Message);
            // The session is kept even though the licence is refused.
            Assert.True(LicenseClient.HasSession);
        }

        [Fact]
        public void SavedSessionIsRefusedAtStartAndItsCacheDeleted()
        {
            Assert.Throws<ServerRejectedException>(() => LicenseClient.Login(Verified("egor@mail.example"), Password));
            SaveSession(); LicenseClient.Token = "";
            // With the licence refused, the restored session is rejected, and the cache file and
            // session are both dropped.
            Assert.False(LicenseClient.TryRestoreAndValidate());
            Assert.False(File.Exists(CachePath));
            Assert.False(LicenseClient.HasSession);
            Assert.False(LicenseClient.Active);
        }

        [Fact]
        public void SavedSessionIsKeptWhenTheServerAsksForAPause()
        {
            Assert.Throws<ServerRejectedException>(() => LicenseClient.Login(Verified("zoya@mail.example"), Password));
            string token = LicenseClient.Token;
            SaveSession(); LicenseClient.Token = "";
            // The server asks the client to wait 45 seconds.
            Server.Throttle(45);
            Assert.Throws<ServerRejectedException>(() => LicenseClient.TryRestoreAndValidate());
            Assert.True(File.Exists(CachePath));
            Assert.Equal(token, LicenseClient.Token);
            // The client keeps the cache file and token and sets its pause about 45 seconds ahead;
            // the 30-second lower bound leaves room for the time that passes.
            Assert.InRange((LicenseClient.RequestPauseUntilUtc - DateTime.UtcNow).TotalSeconds, 30, 45);
            Assert.False(LicenseClient.Active);
        }

        [Fact]
        public void StartGoesOnWhenNoNewerReleaseIsPublished()
        {
            // With no newer release the client reports false, leaves LatestVersion empty and lets
            // the start continue.
            Assert.False(LicenseClient.RefreshReleasePublic());
            Assert.Equal("", LicenseClient.LatestVersion);
            Assert.True(ClientUpdater.EnsureCurrentVersion());
            // The two calls together leave exactly one check on the server, carrying the app
            // version and device hash.
            var check = Server.Checks.Single();
            Assert.Equal(LicenseClient.AppVersion, check.Detail);
            Assert.Equal(LicenseClient.DeviceHash(), check.DeviceHash);
        }

        [Fact]
        public void JournalDeliversQueuedEventsAndDeletesOnlyTheAcceptedOnes()
        {
            Assert.Throws<ServerRejectedException>(() => LicenseClient.Login(Verified("ilya@mail.example"), Password));
            // Queued events are kept per account, in a folder named after AccountId under the
            // per-test home.
            string folder = Path.Combine(Home, "GarsaTor", "Journal714", LicenseClient.AccountId.ToString());
            // An event queued by an older client in a form the server no longer takes.
            Directory.CreateDirectory(folder);
            string old = Path.Combine(folder, "1-old.bin");
            // Protected with DPAPI for the current user, so the client can read it like its own
            // queue files; the server refuses its format, so it must stay.
            File.WriteAllBytes(old, ProtectedData.Protect(Encoding.UTF8.GetBytes("{\"event_id\":\"old\",\"event_type\":\"Driver Install\",\"status\":\"ok\",\"summary\":\"\",\"occurred_at\":\"2020-01-01T00:00:00Z\",\"details\":{}}"), null, DataProtectionScope.CurrentUser));

            Journal714.Record("driver.install", "completed", "Драйвер установлен", new Dictionary<string, object> { { "device", "PCI\\VEN_10DE" } });
            Journal714.Record("Wi-Fi Repair", "rolled_back", "Сеть восстановлена");
            // Record starts a flush of its own; Flush returns at once while another runs.
            for (int i = 0; i < 200 && (Server.Journal.Count < 2 || Directory.GetFiles(folder, "*.bin").Length > 1); i++) { Journal714.Flush(); Thread.Sleep(50); }

            Assert.Equal(new[] { old }, Directory.GetFiles(folder, "*.bin"));
            var delivered = Server.Journal.Values.OrderBy(x => x["event_type"]).ToList();
            // Event types arrive normalised ("Wi-Fi Repair" becomes "wi-fi_repair"), rolled_back
            // arrives as restored, details pass through and each event carries the signed-in
            // account ID.
            Assert.Equal(new[] { "driver.install", "wi-fi_repair" }, delivered.Select(x => x["event_type"]));
            Assert.Equal("PCI\\VEN_10DE", ((Dictionary<string, object>)delivered[0]["details"])["device"]);
            Assert.Equal("restored", delivered[1]["status"]);
            Assert.All(delivered, x => Assert.Equal(LicenseClient.AccountId, Convert.ToInt64(x["account_id"])));
        }

        [Fact]
        public void ActionTelemetryUsesTheServersActionId()
        {
            // The returned id is the key the server assigned, while the client's own ACTION- id
            // travels as client_action_id.
            string id = ClientTelemetry.Action("driver.install", "Установка драйвера", "started", 0, "Подготовка", 90, new Dictionary<string, object> { { "drivers", 3 } });
            var action = Server.Actions[id];
            Assert.StartsWith("ACTION-", (string)action["client_action_id"]);
            Assert.Equal("Подготовка", action["stage"]);
            ClientTelemetry.ActionUpdate(id, "driver.install", "Установка драйвера", "running", 40, "Загрузка", 60, null, "");
            // Updating with that id changes the same record instead of adding one, replacing
            // progress and stage.
            Assert.Equal(id, Server.Actions.Keys.Single());
            Assert.Equal(40, action["progress"]);
            Assert.Equal("Загрузка", action["stage"]);
        }
    }
}
