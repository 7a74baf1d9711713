/*
 * Exercises four maintenance routines through their static calls: the directory cleaner with a
 * cutoff time, the benchmark save-and-compare pair, the repair worker that writes a result file,
 * and the assistant request made without the AI feature. Each test builds its own temp folders or
 * inputs and judges the outcome by which files exist, the returned text or the exception thrown.
 * CareBenchmark75.Save has to run before Compare, because Compare measures against the stored
 * baseline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using GarsaTor;
using Xunit;

namespace ElbeVio.Tests
{
    public class MaintenanceTests
    {
        /// <summary>
        /// The GUID in "N" form gives every call a fresh, empty folder, so tests never see files
        /// from another run.
        /// </summary>
        static string NewFolder() { var path = Path.Combine(Path.GetTempPath(), "clean-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
        /// <summary>
        /// Each file holds exactly 5 bytes and has its write time pushed back by daysOld days; the
        /// cleaner test depends on both, the size for the byte total and the age for the cutoff.
        /// </summary>
        static string Write(string folder, string name, int daysOld) { var path = Path.Combine(folder, name); File.WriteAllText(path, "12345"); File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld)); return path; }

        [Fact]
        public void CleanerRemovesOnlyOldFilesAndNeverFollowsLinks()
        {
            var root = NewFolder(); var outside = NewFolder();
            var old = Write(root, "old.tmp", 5); var fresh = Write(root, "fresh.tmp", 0);
            Directory.CreateDirectory(Path.Combine(root, "sub")); var nested = Write(Path.Combine(root, "sub"), "nested.tmp", 5);
            var target = Write(outside, "keep.tmp", 5);
            // Runs the ln tool to make root/link a symbolic link to the outside folder, so a
            // Unix-like host is needed; keep.tmp there is 5 days old, so a cleaner that followed
            // the link would delete it.
            Process.Start(new ProcessStartInfo("ln", "-s \"" + outside + "\" \"" + Path.Combine(root, "link") + "\"") { UseShellExecute = false }).WaitForExit();
            // With a cutoff two days back, old.tmp and nested.tmp (5 days) are older and fresh.tmp
            // (0 days) is newer.
            var result = SafeCleaner.CleanDirectory(root, DateTime.Now.AddDays(-2));
            // Item1 counts deleted files and Item2 their bytes: 2 files × 5 bytes = 10, whereas
            // following the link would have given 3 and 15.
            Assert.Equal(2, result.Item1); Assert.Equal(10, result.Item2);
            Assert.False(File.Exists(old)); Assert.False(File.Exists(nested));
            Assert.True(File.Exists(fresh)); Assert.True(File.Exists(target));
        }

        [Fact]
        public void BenchmarkComparesWithTheSavedBaseline()
        {
            CareBenchmark75.Save(new AdvancedSnapshot { HealthScore = 70, CpuLoadPercent = 40, MemoryUsedPercent = 50, DiskActivePercent = 10, NetworkLatencyMs = 30 });
            // Each line is new minus saved: health 80 − 70 = +10 reads as better, while CPU 60 −
            // 40 = +20 reads as worse, so a higher score is good and a higher load is bad; equal
            // RAM reads as unchanged.
            var text = CareBenchmark75.Compare(new AdvancedSnapshot { HealthScore = 80, CpuLoadPercent = 60, MemoryUsedPercent = 50, DiskActivePercent = 10, NetworkLatencyMs = 20 });
            Assert.Contains("здоровье +10 п.п. лучше", text);
            Assert.Contains("CPU +20 п.п. хуже", text);
            Assert.Contains("RAM 0 п.п. без изменений", text);
            Assert.Throws<InvalidOperationException>(() => CareBenchmark75.Compare(null));
        }

        [Fact]
        public void RepairWorkerWritesOnlyInsideItsFolder()
        {
            // Worker refuses an output path outside ResultFolder, and also one that starts with
            // the folder but climbs out of it with "..".
            var folder = Repairs713.ResultFolder(); Directory.CreateDirectory(folder);
            Assert.Throws<InvalidOperationException>(() => Repairs713.Worker("wifi_restore", Path.Combine(Path.GetTempPath(), "x.txt")));
            Assert.Throws<InvalidOperationException>(() => Repairs713.Worker("wifi_restore", Path.Combine(folder, "..", "x.txt")));
            var ok = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".txt");
            Repairs713.Worker("wifi_restore", ok);
            Assert.StartsWith("OK\n", File.ReadAllText(ok));
            // Repeating the call on a path that already holds a result is refused, so an earlier
            // result file is not overwritten.
            Assert.Throws<InvalidOperationException>(() => Repairs713.Worker("wifi_restore", ok));
            var failed = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".txt");
            // The format_disk action ends in an ERROR result file rather than an exception; the
            // exit code is put back to 0 afterwards so nothing the run set is left in the test
            // process.
            try { Repairs713.Worker("format_disk", failed); } finally { Environment.ExitCode = 0; }
            Assert.StartsWith("ERROR\n", File.ReadAllText(failed));
        }

        [Fact]
        public void AssistantRefusesWithoutTheAiFeature()
        {
            // Nothing in this test signs in, so ai_analysis is off; Ask must throw, and with a
            // non-empty message.
            var error = Assert.ThrowsAny<Exception>(() => PulseAi.Ask(new List<Dictionary<string, string>> { new Dictionary<string, string> { { "role", "user" }, { "content", "Почему тормозит?" } } }).GetAwaiter().GetResult());
            Assert.False(LicenseClient.FeatureAvailable("ai_analysis"));
            Assert.False(string.IsNullOrWhiteSpace(error.Message));
        }
    }
}
