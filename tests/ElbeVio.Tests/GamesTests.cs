/*
 * Runs the games page's calls against the test server from ServerTest, plus local playtime and
 * screenshot storage that use no server. Tests that need an account sign in first and share the
 * server's state, which they read or change only under Server.Gate.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GarsaTor;
using Xunit;

namespace ElbeVio.Tests
{
    /// <summary>The «Игры» page's calls against the server stand-in, its local playtime and screenshots, and the running-game analysis upload.</summary>
    [Collection("ElbeVioServer")]
    public class GamesTests : ServerTest
    {
        /// <summary>A session of a verified account; its licence is refused, which the games calls do not need.</summary>
        void SignIn()
        {
            Assert.Throws<EmailVerificationNeededException>(() => LicenseClient.Register("Анна", "anna@mail.example", "correct horse 7"));
            Assert.Throws<ServerRejectedException>(() => LicenseClient.VerifyEmail("anna@mail.example", "correct horse 7", Server.Outbox.Last().Code));
        }

        [Fact]
        public void LocalPlaytimeAccumulatesPerSlugAcrossSaves()
        {
            // Links each slug to an executable; playtime is then added by executable name.
            LocalPlayProfile.Link("counter-strike-2", "cs2.exe");
            LocalPlayProfile.Link("dota-2", "dota2.exe");
            // Hours are matched by executable name without the extension and in any letter case:
            // 1.5 + 0.25 = 1.75.
            LocalPlayProfile.Add("cs2", 1.5);
            LocalPlayProfile.Add("CS2", 0.25);
            // Relinking with an empty path keeps the hours already counted.
            LocalPlayProfile.Link("counter-strike-2", "");
            var profiles = LocalPlayProfile.Load();
            Assert.Equal(1.75, profiles["counter-strike-2"].HoursPlayed, 6);
            Assert.Equal(0, profiles["dota-2"].HoursPlayed);
        }

        [Fact]
        public void ScreenshotThatIsNotAnImageIsRefused()
        {
            // A text file with a .png name is refused because of its content, not its name.
            string fake = Path.Combine(Home, "fake.png"); File.WriteAllText(fake, "not an image");
            Assert.False(LocalPlayStore.SaveScreenshot("cs2", fake).Success);
            // A file starting with these bytes is accepted, and Message holds the path of the
            // stored copy.
            string real = Path.Combine(Home, "real.png"); File.WriteAllBytes(real, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var saved = LocalPlayStore.SaveScreenshot("cs2", real);
            Assert.True(saved.Success);
            Assert.True(File.Exists(saved.Message));
        }

        [Fact]
        public async Task CatalogueLinksThePlayedGameAndOnlyLabsSaveAndReadEntries()
        {
            SignIn();
            // Publishes a single game, so the catalogue listing returns exactly that slug.
            Server.PublishGame("counter-strike-2", "Counter-Strike 2", "Шутер", "cs2.exe");
            var games = await LicenseClient.ListGamesAsync();
            Assert.Equal("counter-strike-2", games.Single()["slug"]);

            Assert.True((await LicenseClient.PlayGameAsync("counter-strike-2")).Success);
            // Playing links the slug locally, with the executable stored without ".exe".
            Assert.Equal("cs2", LocalPlayProfile.Load()["counter-strike-2"].Executable);
            // An unpublished slug fails.
            Assert.False((await LicenseClient.PlayGameAsync("missing")).Success);

            // The default role may not save entries and sees none.
            Assert.False((await LicenseClient.SaveGameAsync("counter-strike-2", "Counter-Strike 2", "Шутер", "Игры", "")).Success);
            Assert.Empty(await LicenseClient.ListGameEntriesAsync());
            // The role is changed under Server.Gate, the lock that guards the server's state.
            lock (Server.Gate) Server.Accounts.Single().Role = "hardware-lab";
            Assert.True((await LicenseClient.SaveGameAsync("counter-strike-2", "Counter-Strike 2", "Шутер", "Игры", "")).Success);
            var entries = await LicenseClient.ListGameEntriesAsync();
            // Once saving is allowed, the list holds the earlier play entry followed by the saved
            // game.
            Assert.Equal(new[] { "play", "saved_game" }, entries.Where(e => (string)e["game_title"] == "Counter-Strike 2").Select(e => (string)e["entry_type"]));
        }

        [Fact]
        public void GameAdvisorUploadReturnsTheServersReportId()
        {
            SignIn();
            var advice = new GameAdvice { Name = "Counter-Strike 2", Executable = "cs2.exe" };
            advice.Recommendations.Add("Проверьте драйвер");
            // The id returned must be the key of the only report the server holds.
            string id = GameAdvisor.Upload(advice);
            lock (Server.Gate) Assert.Equal(Server.GameReports.Keys.Single(), id);
        }
    }
}
