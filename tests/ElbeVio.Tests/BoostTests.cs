/*
 * Checks that a boost raises the game and switches power, and that undoing it puts back only what
 * is still as the boost left it. TestBoostSystem keeps power schemes and process priorities in
 * memory, and BoostTests runs a BoostEngine713 over it with a snapshot file in a temporary folder
 * unique to each test instance. The snapshot is what keeps a boost active, including for a new
 * engine, until a restore fully succeeds. The later tests cover Games715 profile storage, which
 * TestFolder points at the same folder and Dispose resets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarsaTor;
using Xunit;

namespace ElbeVio.Tests
{
    /// <summary>
    /// Windows as the boost engine sees it: power schemes and priorities held in memory, a process
    /// missing from Priorities being one that has exited.
    /// </summary>
    sealed class TestBoostSystem : IBoostSystem713
    {
        /// <summary>
        /// Scheme is the active power scheme that SetPower overwrites, so Enable moving it to
        /// Performance and Restore moving it back both show here.
        /// </summary>
        public string Scheme = "balanced", Performance = "high";
        /// <summary>
        /// Created makes PowerWasCreated true for the performance scheme, so restore also deletes
        /// it; RefuseSetPower makes every SetPower throw, as a refused scheme change would.
        /// </summary>
        public bool Created, RefuseSetPower;
        /// <summary>
        /// Keyed by process id; Priority throws ArgumentException for an id that is not here.
        /// </summary>
        public readonly Dictionary<int, int> Priorities = new Dictionary<int, int>();
        public readonly List<string> Deleted = new List<string>();
        public string ActivePower() => Scheme;
        public string PerformancePower() => Performance;
        public bool PowerWasCreated(string guid) => Created && guid == Performance;
        /// <summary>
        /// Throws before assigning Scheme, so a refused change leaves the scheme as it was.
        /// </summary>
        public void SetPower(string guid) { if (RefuseSetPower) throw new InvalidOperationException("Windows refused"); Scheme = guid; }
        public void DeletePower(string guid) => Deleted.Add(guid);
        public long FreeMemory() => 4000;
        public int Priority(BoostProcess713 process) { if (!Priorities.ContainsKey(process.Id)) throw new ArgumentException("gone"); return Priorities[process.Id]; }
        /// <summary>
        /// Reads first, so setting the priority of an exited process throws just as reading it
        /// does.
        /// </summary>
        public void SetPriority(BoostProcess713 process, int priority) { Priority(process); Priorities[process.Id] = priority; }
        public bool Close(BoostProcess713 app) => false;
    }

    public class BoostTests : IDisposable
    {
        /// <summary>
        /// The Win32 priority-class values the engine reads and writes.
        /// </summary>
        const int Normal = 32, High = 128, BelowNormal = 16384, AboveNormal = 32768;
        /// <summary>
        /// A new test instance per test gives each test its own folder and snapshot path.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "boost-" + Guid.NewGuid().ToString("N"));
        readonly TestBoostSystem windows = new TestBoostSystem();
        readonly BoostProcess713 game = new BoostProcess713 { Id = 10, Name = "cs2", Path = "cs2.exe" };
        string Snapshot => Path.Combine(folder, "boost.json");
        /// <summary>
        /// Also clears the static Games715.TestFolder, so later tests do not keep using a deleted
        /// folder.
        /// </summary>
        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); Games715.TestFolder = null; }

        /// <summary>
        /// Puts the game back at Normal on every call, so a second boost in the same test starts
        /// from the same priority.
        /// </summary>
        BoostEngine713 Enabled(string profile = "safe", params BoostProcess713[] apps)
        {
            windows.Priorities[game.Id] = Normal;
            var engine = new BoostEngine713(windows, Snapshot);
            engine.Enable(true, game, apps, true, profile);
            return engine;
        }

        [Fact]
        public void EnableRaisesGameAndPowerAndRestorePutsBothBack()
        {
            var engine = Enabled();
            // After Enable the game is High, the scheme is the performance one, and the snapshot
            // is on disk.
            Assert.Equal(High, windows.Priorities[game.Id]); Assert.Equal("high", windows.Scheme); Assert.True(engine.Active); Assert.True(File.Exists(Snapshot));
            Assert.True(engine.Restore());
            Assert.Equal(Normal, windows.Priorities[game.Id]); Assert.Equal("balanced", windows.Scheme); Assert.False(engine.Active); Assert.False(File.Exists(Snapshot));
            // Created is false here, so restore deletes no scheme.
            Assert.Empty(windows.Deleted);
        }

        [Fact]
        public void PriorityIsRestoredOnlyWhileItIsStillTheValueSet()
        {
            var engine = Enabled();
            // A priority changed by someone else after the boost no longer equals High, so restore
            // leaves it.
            windows.Priorities[game.Id] = AboveNormal;
            Assert.True(engine.Restore());
            Assert.Equal(AboveNormal, windows.Priorities[game.Id]);
        }

        [Fact]
        public void PowerIsRestoredOnlyIfUnchanged()
        {
            var engine = Enabled();
            // The scheme no longer equals the boosted one, so restore does not switch it back.
            windows.Scheme = "saver";
            Assert.True(engine.Restore());
            Assert.Equal("saver", windows.Scheme);
        }

        [Fact]
        public void TemporarySchemeIsDeletedAfterSwitchingBack()
        {
            // PowerWasCreated("high") now returns true, so Restore deletes that scheme after
            // switching back to "balanced".
            windows.Created = true;
            var engine = Enabled();
            Assert.True(engine.Restore());
            Assert.Equal(new[] { "high" }, windows.Deleted); Assert.Equal("balanced", windows.Scheme);
        }

        [Fact]
        public void PartialRestoreKeepsTheSnapshotAndRetriesWhatIsLeft()
        {
            var engine = Enabled();
            // Priority is restored first and succeeds; the power step throws, so Restore returns
            // false and the snapshot stays.
            windows.RefuseSetPower = true;
            Assert.False(engine.Restore());
            Assert.True(engine.Active); Assert.True(File.Exists(Snapshot)); Assert.Equal(Normal, windows.Priorities[game.Id]);
            // The second pass switches only the power scheme back; the game priority, already
            // restored once, is left at the High set here.
            windows.RefuseSetPower = false; windows.Priorities[game.Id] = High;
            Assert.True(engine.Restore());
            Assert.Equal("balanced", windows.Scheme); Assert.Equal(High, windows.Priorities[game.Id]); Assert.False(File.Exists(Snapshot));
        }

        [Fact]
        public void LeftoverSnapshotMakesActiveTrueAfterRestart()
        {
            Enabled();
            // A fresh system with the same snapshot path: Active comes from the file alone, and
            // Enable refuses while that boost is still pending.
            var restarted = new BoostEngine713(new TestBoostSystem(), Snapshot);
            Assert.True(restarted.Active);
            Assert.Throws<InvalidOperationException>(() => restarted.Enable(false, game, new BoostProcess713[0]));
        }

        [Fact]
        public void OnlyAllowedBackgroundAppsAtNormalAreLoweredAndRestored()
        {
            var chrome = new BoostProcess713 { Id = 20, Name = "chrome" }; var edge = new BoostProcess713 { Id = 21, Name = "msedge" }; var tool = new BoostProcess713 { Id = 22, Name = "backup-agent" };
            // Process 20 is at Normal, process 21 at High and process 22 at Normal.
            windows.Priorities[20] = Normal; windows.Priorities[21] = High; windows.Priorities[22] = Normal;
            var safe = Enabled("safe", chrome, edge, tool);
            // The safe profile lowers no background process.
            Assert.Equal(Normal, windows.Priorities[20]);
            Assert.True(safe.Restore());
            var engine = Enabled("balanced", chrome, edge, tool);
            // Balanced lowers only process 20, which is at Normal and allowed; process 21 is not
            // at Normal and process 22 is not among the allowed ones.
            Assert.Equal(BelowNormal, windows.Priorities[20]); Assert.Equal(High, windows.Priorities[21]); Assert.Equal(Normal, windows.Priorities[22]);
            // The game has exited, yet Restore still returns true and puts process 20 back to
            // Normal.
            windows.Priorities.Remove(game.Id);
            Assert.True(engine.Restore());
            Assert.Equal(Normal, windows.Priorities[20]);
        }

        [Fact]
        public void RequireFeatureRefusesWhenTheLicenceIsInactive()
        {
            // The feature flag is on but the licence is not, and that alone is enough to refuse.
            LicenseClient.Active = false; LicenseClient.EffectiveFeatures["game_boost"] = true;
            try { Assert.Throws<InvalidOperationException>(() => GameBoost713.RequireFeature("game_boost")); }
            finally { LicenseClient.EffectiveFeatures.Remove("game_boost"); }
        }

        /// <summary>
        /// A profile whose executable is an absolute path inside the test folder.
        /// </summary>
        GameProfile715 Profile(string name) => new GameProfile715 { Name = name, Path = Path.Combine(folder, name + ".exe") };

        [Fact]
        public void ProfileSaveRefusesLaunchersAndNonExecutables()
        {
            Games715.TestFolder = folder;
            Assert.Throws<InvalidOperationException>(() => Games715.Save(Profile("EpicGamesLauncher")));
            Assert.Throws<InvalidOperationException>(() => Games715.Save(new GameProfile715 { Name = "x", Path = Path.Combine(folder, "game.bat") }));
            Assert.Throws<InvalidOperationException>(() => Games715.Save(new GameProfile715 { Name = "x", Path = "game.exe" }));
            // Each refused save left nothing stored.
            Assert.Empty(Games715.Load());
        }

        [Fact]
        public void ProfileSaveReplacesTheSamePathAndRemoveDeletesIt()
        {
            Games715.TestFolder = folder;
            Games715.Save(Profile("Game"));
            // The path differs from the first profile only in letter case, so the save replaces
            // that profile instead of adding one.
            var edited = Profile("GAME"); edited.Preset = "competitive";
            Games715.Save(edited);
            Assert.Equal("competitive", Games715.Load().Single().Preset);
            // Removing by the lower-case path deletes the entry saved under the upper-case one.
            Games715.Remove(Profile("Game").Path);
            Assert.Empty(Games715.Load());
        }

        [Fact]
        public void ProfileLimitIsHundredButEditingStillWorks()
        {
            Games715.TestFolder = folder;
            // Saving 100 distinct paths reaches the limit exactly.
            for (int i = 0; i < 100; i++) Games715.Save(Profile("game" + i));
            Assert.Throws<InvalidOperationException>(() => Games715.Save(Profile("game100")));
            // A save for a path already stored is an edit, so it passes at the limit and the count
            // stays at 100.
            var edited = Profile("game7"); edited.Auto = true;
            Games715.Save(edited);
            Assert.Equal(100, Games715.Load().Count); Assert.True(Games715.Load().Single(x => x.Name == "game7").Auto);
        }
    }
}
