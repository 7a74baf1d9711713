/*
 * Checks the health score: one factor with no data leaves the total unknown, and four known
 * factors sum to a score with a status and a summary. It also checks the points each factor earns
 * from disk space, faulty devices, a pending restart and pending updates.
 */
using System.Linq;
using ElbeVioCore;
using Microsoft.Win32;
using Xunit;

namespace ElbeVio.Tests
{
    // The reboot rule writes the machine's registry, which other tests read; this collection runs
    // its tests alone.
    [Collection("ElbeVioServer")]
    public class HealthTests
    {
        [Fact]
        public void AnUnknownFactorLeavesNoScore()
        {
            // Under Mono WMI throws, so the devices factor stays without points.
            var report = HealthAssessment.Collect(true);
            // The factor without data keeps null points and shows "Нет данных".
            Assert.Contains(report.factors, f => f.key == "devices" && f.points == null && f.status == "Нет данных");
            // One unknown factor is enough to leave no score, an "unknown" status and "partial"
            // evidence.
            Assert.Null(report.score);
            Assert.Equal("unknown", report.status);
            Assert.Equal("partial", report.evidence_state);
        }

        [Fact]
        public void FourKnownFactorsAddUpAndNameTheWeakOnes()
        {
            var report = new HealthReport();
            // Keys and names carry the points, so the assertions can find each factor.
            foreach (var points in new[] { 25, 18, 25, 0 }) report.factors.Add(new HealthFactor { key = "k" + points, name = "F" + points, points = points });
            report.Calculate();
            // 25 + 18 + 25 + 0 = 68, which is rated "attention".
            Assert.Equal(68, report.score);
            Assert.Equal("attention", report.status);
            Assert.Equal("complete", report.evidence_state);
            // The summary names only the factors below 25.
            Assert.Contains("F18", report.summary); Assert.Contains("F0", report.summary); Assert.DoesNotContain("F25", report.summary);
            Assert.Equal(18, report.health_indexes.Single(x => x.key == "k18").score);
        }

        [Fact]
        public void DiskNeedsBothPercentAndGigabytes()
        {
            // With the 15 and 20 arguments the disk earns full points, but 30 with 8 earns only
            // 10, so a good percent cannot make up for few gigabytes.
            Assert.Equal(25, HealthAssessment.DiskPoints(15, 20));
            Assert.Equal(18, HealthAssessment.DiskPoints(12, 50));
            Assert.Equal(10, HealthAssessment.DiskPoints(30, 8));
            // Below 5 percent the disk earns nothing, however many gigabytes are free.
            Assert.Equal(0, HealthAssessment.DiskPoints(4.9, 500));
        }

        [Fact]
        public void EachFaultyDeviceCostsTenPoints()
        {
            // 25 minus 10 per faulty device, floored at zero: 1 → 15, 2 → 5, 3 → 0 rather than -5.
            Assert.Equal(new[] { 25, 15, 5, 0, 0 }, new[] { 0, 1, 2, 3, 7 }.Select(HealthAssessment.DevicePoints));
        }

        [Fact]
        public void APendingRestartTakesAllRebootPoints()
        {
            const string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";
            // Expects the key to be absent before the test creates it.
            Assert.Equal(25, HealthAssessment.Reboot().points);
            // The key's presence alone marks a pending restart; it is deleted again in finally so
            // other tests see the machine unchanged.
            Registry.LocalMachine.CreateSubKey(path).Dispose();
            try { Assert.Equal(0, HealthAssessment.Reboot().points); }
            finally { Registry.LocalMachine.DeleteSubKeyTree(path, false); }
        }

        [Fact]
        public void PendingUpdatesCostFiveThenTenPoints()
        {
            // 0 updates give 25, 1 to 5 give 20 and 6 give 15.
            Assert.Equal(new[] { 25, 20, 20, 15 }, new[] { 0, 1, 5, 6 }.Select(HealthAssessment.UpdatePoints));
        }
    }
}
