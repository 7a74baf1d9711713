using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GarsaTor;
using Xunit;

namespace ElbeVio.Tests
{
    /// <summary>Sessions, tickets, news, the journal policy and device commands, through the program's calls against the server stand-in.</summary>
    [Collection("ElbeVioServer")]
    public class AccountSupportTests : ServerTest
    {
        /// <summary>
        /// Every account gets this one password, so SignIn can log back into any account that
        /// SignUp made.
        /// </summary>
        const string Password = "correct horse 7";

        /// <summary>Registers and verifies through the client; the licence is refused, the session stays.</summary>
        string SignUp(string email)
        {
            // Both calls are expected to throw, yet the token read afterwards is the one kept; the
            // verification code is taken from the newest Outbox entry, so it must belong to this
            // registration.
            Assert.Throws<EmailVerificationNeededException>(() => LicenseClient.Register("Анна", email, Password));
            Assert.Throws<ServerRejectedException>(() => LicenseClient.VerifyEmail(email, Password, Server.Outbox.Last().Code));
            return LicenseClient.Token;
        }
        /// <summary>
        /// Each login adds another session to the same account; Login is expected to throw like
        /// VerifyEmail, and the token it set is returned.
        /// </summary>
        string SignIn(string email) { Assert.Throws<ServerRejectedException>(() => LicenseClient.Login(email, Password)); return LicenseClient.Token; }

        [Fact]
        public async Task EndingOtherSessionsKeepsTheCurrentOneAndOnlyConfirmedRevocationsSucceed()
        {
            // A second account's session is made first and kept aside; the other account ends with
            // three sessions, the last one current.
            string stranger = SignUp("boris@mail.example");
            string first = SignUp("anna@mail.example"), second = SignIn("anna@mail.example"), current = SignIn("anna@mail.example");
            long account = LicenseClient.AccountId;

            // One session comes from verification and two from logins, and exactly one of the
            // three is flagged as current.
            var sessions = await LicenseClient.MySessionsAsync();
            Assert.True(sessions.Success);
            Assert.Equal(3, sessions.Items.Count);
            Assert.Single(sessions.Items, x => (bool)x["is_current"]);
            foreach (var item in sessions.Items.Where(x => !(bool)x["is_current"]))
                Assert.True((await LicenseClient.RevokeSessionAsync(Convert.ToString(item["id"]))).Success);

            // Another account's session, or one already ended, is not confirmed.
            LicenseClient.Token = stranger;
            // The other account has a single session, and its id is then tried from this account.
            string strangerId = Convert.ToString((await LicenseClient.MySessionsAsync()).Items.Single()["id"]);
            LicenseClient.Token = current;
            Assert.False((await LicenseClient.RevokeSessionAsync(strangerId)).Success);
            // This id was already revoked in the loop above, so revoking it a second time must not
            // succeed.
            Assert.False((await LicenseClient.RevokeSessionAsync(Convert.ToString(sessions.Items.First(x => !(bool)x["is_current"])["id"]))).Success);

            lock (Server.Gate)
            {
                // Only the current token remains for this account, while the other account's
                // session is untouched.
                Assert.Equal(new[] { current }, Server.Sessions.Values.Where(s => s.Account.Id == account).Select(s => s.Token).ToArray());
                Assert.True(Server.Sessions.ContainsKey(stranger));
                Assert.False(Server.Sessions.ContainsKey(first) || Server.Sessions.ContainsKey(second));
            }
            Assert.Single((await LicenseClient.MySessionsAsync()).Items);
        }

        [Fact]
        public async Task ATicketReachesTheServerWithItsFields()
        {
            SignUp("anna@mail.example");
            // Seeded so that Limit gives 2 for this action; cleared in finally so later tests see
            // no entitlements.
            LicenseClient.Entitlements["advanced_diagnostics"] = 2;
            try
            {
                // An empty reason is still sent; the ticket is accepted because only subject and
                // category have to be non-blank.
                var details = new Dictionary<string, object> { { "action", "advanced_diagnostics" }, { "reason", "" }, { "limit", LicenseClient.Limit("advanced_diagnostics") } };
                var r = await LicenseClient.OpenTicketAsync("premium_action", details, "Диагностика Windows + запрос доступа");

                Assert.True(r.Success, r.Message);
                Dictionary<string, object> ticket;
                lock (Server.Gate) ticket = Server.Tickets.Single();
                // The result message carries the server's ticket_id behind a TICKET- prefix.
                Assert.Equal("TICKET-" + ticket["ticket_id"], r.Message);
                Assert.Equal("premium_action", ticket["category"]);
                Assert.Equal("Диагностика Windows + запрос доступа", ticket["subject"]);
                // The test never passes device_hash; the client adds it to the ticket.
                Assert.Equal(LicenseClient.DeviceHash(), ticket["device_hash"]);
                var sent = (Dictionary<string, object>)ticket["details"];
                Assert.Equal("advanced_diagnostics", sent["action"]);
                // Convert is used because the limit may come back as a different numeric type than
                // the int that was sent.
                Assert.Equal(2, Convert.ToInt32(sent["limit"]));
                // An action with no entitlement gives a null limit.
                Assert.Null(LicenseClient.Limit("cleanup"));

                // Signed out, the server refuses and the result says so instead of throwing.
                LicenseClient.Token = "";
                var refused = await LicenseClient.OpenTicketAsync("general", new Dictionary<string, object> { { "message", "Не работает звук" } }, "Звук");
                Assert.False(refused.Success);
                Assert.Equal("Сессия истекла. Войдите снова.", refused.Message);
            }
            finally { LicenseClient.Entitlements.Clear(); }
        }

        [Fact]
        public void TheNewsFeedPathMeetsTheApiAndOkRejectsAFailedAnswer()
        {
            // Three posts are seeded, so limit=2 must return the first two in their stored order.
            lock (Server.Gate)
                for (int i = 1; i <= 3; i++) Server.Posts.Add(new Dictionary<string, object> { { "id", i }, { "slug", "post-" + i }, { "title", "Новость " + i } });

            var feed = LicenseClient.Ok(CloudHttp.GetString("/v1/news?limit=2"));
            var posts = ((System.Collections.IEnumerable)feed["posts"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(new[] { "post-1", "post-2" }, posts.Select(x => Convert.ToString(x["slug"])).ToArray());

            // An unknown path gets a failed answer, which Ok turns into ServerRejectedException
            // with a message naming the migration to install.
            var missing = Assert.Throws<ServerRejectedException>(() => LicenseClient.Ok(CloudHttp.GetString("/v1/no-such-feed")));
            Assert.Equal("Сервер не поддерживает этот запрос. Установите миграцию ElbeVio 7.11.", missing.Message);
        }

        [Fact]
        public void NewsStateRemembersReadAndNotifiedIdsPerAccount()
        {
            // Redirects the news state files into this test's Home folder; reset in finally.
            NewsState712.TestFolder = Home;
            try
            {
                // The state is kept per account, which is checked below by switching to account
                // 42.
                LicenseClient.AccountId = 41;
                var state = NewsState712.Load();
                // Key uses the id when there is one (7 gives "7") and the slug otherwise
                // ("eight"), as the asserts below show.
                state.MarkNotified(NewsState712.Key(new Dictionary<string, object> { { "id", 7 }, { "slug", "seven" } }));
                state.MarkRead(NewsState712.Key(new Dictionary<string, object> { { "slug", "eight" } }));

                var again = NewsState712.Load();
                // A notified id and a read id both suppress a further notification.
                Assert.False(again.ShouldNotify("7"));
                Assert.False(again.ShouldNotify("eight"));
                Assert.Contains("eight", again.Read);
                // Being notified does not mark a post as read.
                Assert.DoesNotContain("7", again.Read);
                Assert.True(again.ShouldNotify("9"));

                LicenseClient.AccountId = 42;
                // Account 42 has its own state, so id 7 is still new there.
                Assert.True(NewsState712.Load().ShouldNotify("7"));
            }
            finally { NewsState712.TestFolder = null; }
        }

        [Fact]
        public async Task TheJournalPolicyChangesWhatAFlushSends()
        {
            SignUp("anna@mail.example");
            // The client's journal queue for this account, one .bin file per queued event.
            string folder = Path.Combine(Home, "GarsaTor", "Journal714", LicenseClient.AccountId.ToString());
            Func<int> delivered = () => { lock (Server.Gate) return Server.Journal.Count; };
            // While requests are paused the flushes that Record starts keep every event queued.
            LicenseClient.RequestPauseUntilUtc = DateTime.UtcNow.AddMinutes(5);
            for (int i = 0; i < 5; i++) Journal714.Record("test.policy", "completed", "Событие " + i);
            // Gives the flushes started by Record time to finish without sending anything.
            await Task.Delay(1500);
            Assert.Equal(5, Directory.GetFiles(folder, "*.bin").Length);
            LicenseClient.RequestPauseUntilUtc = DateTime.MinValue;
            try
            {
                // Two events per batch and one batch per flush: Flush sends 2 of the 5, leaving 3
                // files.
                Journal714.SetPolicy(new Dictionary<string, object> { { "journal_batch_events", 2 }, { "journal_batches_per_flush", 1 } });
                Journal714.Flush();
                Assert.Equal(2, delivered());
                Assert.Equal(3, Directory.GetFiles(folder, "*.bin").Length);

                // Five batches per flush leave room for the remaining three events, bringing the
                // total to 5; the non-numeric queue limit must not stop the retry.
                Journal714.SetPolicy(new Dictionary<string, object> { { "journal_batches_per_flush", 5 }, { "journal_queue_limit", "many" } });
                Assert.True(await Journal714.RetryAsync());
                Assert.Equal(5, delivered());
            }
            finally { Journal714.SetPolicy(new Dictionary<string, object> { { "journal_batch_events", 5 }, { "journal_batches_per_flush", 5 } }); }
        }

        [Fact]
        public void ADeviceCommandResultGoesToUpdateV2WithALeaseAndToUpdateWithout()
        {
            SignUp("anna@mail.example");
            // Two commands for this device plus one for a different device hash, which must not
            // reach this client.
            var scan = Server.QueueCommand(LicenseClient.DeviceHash(), "scan");
            var report = Server.QueueCommand(LicenseClient.DeviceHash(), "report");
            Server.QueueCommand(new string('0', 64), "cleanup");

            LicenseClient.PollDeviceCommandsV2();
            // Only this device's two commands come back, in queue order, and each carries a lease
            // token.
            Assert.Equal(new[] { scan.Id, report.Id }, LicenseClient.DeviceCommands.Select(x => Convert.ToInt64(x["id"])).ToArray());
            string lease = Convert.ToString(LicenseClient.DeviceCommands[0]["lease_token"]);
            Assert.NotEqual("", lease);

            // With a lease token the result goes to update-v2; the report below has an empty lease
            // and goes to plain update.
            LicenseClient.UpdateDeviceCommand((int)scan.Id, "succeeded", new Dictionary<string, object> { { "status", "succeeded" }, { "drivers", 12 } }, lease, true);
            LicenseClient.UpdateDeviceCommand((int)report.Id, "rejected", new Dictionary<string, object>(), "", true);

            lock (Server.Gate)
            {
                var leased = scan.Updates.Single();
                Assert.Equal("update-v2", leased["endpoint"]);
                Assert.Equal(lease, leased["lease_token"]);
                Assert.Equal(12, Convert.ToInt32(((Dictionary<string, object>)leased["result"])["drivers"]));
                Assert.Equal("succeeded", scan.Status);
                var plain = report.Updates.Single();
                Assert.Equal("update", plain["endpoint"]);
                // A lease-less update sends no lease_token key at all, not even an empty one.
                Assert.False(plain.ContainsKey("lease_token"));
                Assert.Equal("rejected", report.Status);
            }
        }
    }
}
