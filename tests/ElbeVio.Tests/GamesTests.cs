using System;
using System.IO;
using GarsaTor;
using Xunit;

namespace ElbeVio.Tests
{
    public class GamesTests
    {
        static string TempFolder() { string folder = Path.Combine(Path.GetTempPath(), "play-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder; }

        [Fact]
        public void LocalPlaytimeAccumulatesPerSlugAcrossSaves()
        {
            LocalPlayStore.TestFolder = TempFolder();
            LocalPlayProfile.Link("counter-strike-2", "cs2.exe");
            LocalPlayProfile.Link("dota-2", "dota2.exe");
            LocalPlayProfile.Add("cs2", 1.5);
            LocalPlayProfile.Add("CS2", 0.25);
            LocalPlayProfile.Link("counter-strike-2", "");
            var profiles = LocalPlayProfile.Load();
            Assert.Equal(1.75, profiles["counter-strike-2"].HoursPlayed, 6);
            Assert.Equal(0, profiles["dota-2"].HoursPlayed);
        }

        [Fact]
        public void ScreenshotThatIsNotAnImageIsRefused()
        {
            LocalPlayStore.TestFolder = TempFolder();
            string fake = Path.Combine(TempFolder(), "shot.png"); File.WriteAllText(fake, "not an image");
            var refused = LocalPlayStore.SaveScreenshot("cs2", fake);
            Assert.False(refused.Success);
            string real = Path.Combine(TempFolder(), "shot.png"); File.WriteAllBytes(real, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var saved = LocalPlayStore.SaveScreenshot("cs2", real);
            Assert.True(saved.Success);
            Assert.StartsWith(Path.Combine(LocalPlayStore.TestFolder, "Screenshots"), saved.Message);
            Assert.True(File.Exists(saved.Message));
        }
    }
}
