/*
 * Runs the parts of the driver install pipeline against the test server. Server permits are
 * reserved per operation, moved to started once, and closed as failed or cancelled. The quota
 * answer and a batch's identity and policy checks decide whether an install may start, and after
 * an install a device must show the expected version with no fault. A verified package gets a
 * manifest that pins its hash and signer before the install checks it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GarsaTor;
using Xunit;

namespace ElbeVio.Tests
{
    /// <summary>The classes the driver install pipeline (InstallDriversAsync) calls, against the server stand-in.</summary>
    [Collection("ElbeVioServer")]
    public class InstallTests : ServerTest
    {
        const string Password = "correct horse 7";

        /// <summary>An account registered and verified through the client, whose session stays; the licence itself is refused.</summary>
        string SignedIn(string email)
        {
            Assert.Throws<EmailVerificationNeededException>(() => LicenseClient.Register("Анна", email, Password));
            Assert.Throws<ServerRejectedException>(() => LicenseClient.VerifyEmail(email, Password, Server.Outbox.Last().Code));
            return email;
        }
        /// <summary>
        /// Single throws unless exactly one permit exists for the driver, and the server's state is
        /// read under its lock.
        /// </summary>
        string PermitState(string driverId) { lock (Server.Gate) return Server.Permits.Values.Single(p => p.DriverId == driverId).State; }

        [Fact]
        public void PermitsAreReservedStartedOnceAndReleasedWhenUnstarted()
        {
            // Allows five installs, more than this test uses, so the quota does not refuse
            // anything here.
            Server.GrantDriverInstalls(SignedIn("pavel@mail.example"), 5);
            var update = new Finding { Title = "GPU", PublicId = "DRV-A1", AutomationMode = "windows_update", UpdateIdentity = "0f1e-update" };
            var package = new Finding { Title = "LAN", PublicId = "DRV-B2", AutomationMode = "verified_package", PackageSha256 = new string('c', 64) };
            var unreserved = new Finding { Title = "Audio", PublicId = "DRV-C3", AutomationMode = "windows_update", UpdateIdentity = "77aa-update" };

            // One call reserves a permit for each finding under operation OP-1.
            DriverPermits713.Reserve("OP-1", new[] { update, package });
            Assert.Equal("reserved", PermitState("DRV-A1"));
            // Reporting "installing" moves the reserved permit to started.
            CloudSync.DriverResult(update, "OP-1", "installing", "windows_update");
            Assert.Equal("started", PermitState("DRV-A1"));
            // A permit is started only once, so a second start is refused.
            Assert.Equal("Эта установка уже была запущена.", Assert.Throws<InvalidOperationException>(() => CloudSync.DriverResult(update, "OP-1", "installing", "windows_update")).Message);
            // A finding without a reserved permit cannot start.
            Assert.Equal("Нет разрешения сервера на этот драйвер.", Assert.Throws<InvalidOperationException>(() => CloudSync.DriverResult(unreserved, "OP-1", "installing", "windows_update")).Message);

            // The started install never confirmed counts as failed; the package never started gives its permit back.
            DriverPermits713.ReleaseUnstarted();
            Assert.Equal("failed", PermitState("DRV-A1"));
            Assert.Equal("cancelled", PermitState("DRV-B2"));

            // The elevated worker asks the server only behind a valid licence and lease, which the stand-in never grants.
            Assert.Throws<InvalidOperationException>(() => DriverPermits713.AuthorizeWorker("OP-1", "windows_update", new[] { update.UpdateIdentity }));
            // The refusal came before any call to the server.
            lock (Server.Gate) Assert.Empty(Server.WorkerChecks);
        }

        [Fact]
        public void QuotaAnswerStopsAnInstallOverTheLimit()
        {
            // Allows only two installs for this account.
            Server.GrantDriverInstalls(SignedIn("quinn@mail.example"), 2);
            // Read as InstallDriversAsync reads it: a missing or false "allowed" stops the install.
            var over = LicenseClient.CheckDriverQuota(3);
            Assert.False(over.ContainsKey("allowed") && LicenseClient.Bool(over["allowed"], false));
            // The refusal still reports how many installs remain.
            Assert.Equal(2, Convert.ToInt32(over["remaining"]));
            Assert.True(LicenseClient.Bool(LicenseClient.CheckDriverQuota(2)["allowed"], false));

            var three = Enumerable.Range(1, 3).Select(i => new Finding { Title = "U" + i, PublicId = "DRV-Q" + i, AutomationMode = "windows_update", UpdateIdentity = "q-" + i }).ToList();
            // Three items against a limit of two: the whole reservation is refused, not the first
            // two.
            Assert.Equal("Лимит установок драйверов по тарифу исчерпан.", Assert.Throws<InvalidOperationException>(() => DriverPermits713.Reserve("OP-2", three)).Message);
            // No permit was created, so a refused reservation leaves nothing to release.
            lock (Server.Gate) Assert.Empty(Server.Permits);
        }

        [Fact]
        public void OneRefusedItemStopsTheWholeBatch()
        {
            var scan = new ScanResult();
            // Findings without a public id, as a scan produces them.
            scan.Findings.Add(new Finding { Title = "GPU", AutomationMode = "windows_update", UpdateIdentity = "a1" });
            scan.Findings.Add(new Finding { Title = "LAN", AutomationMode = "winget_package", OemAgentKey = "Vendor.Lan" });
            // Gives the scan's findings the DRV-IDs that the policy requires, since they pass with
            // none set here.
            DriverIdentity.Prepare(scan);
            // A Windows Update finding added after the scan has no DRV-ID; its twin (same identity) collapses into it.
            var late = new Finding { Title = "Audio", AutomationMode = "windows_update", UpdateIdentity = "b2" };
            // "b2" and "B2" are treated as the same identity, so the grouping ignores letter case.
            var batch = scan.Findings.Concat(new[] { late, new Finding { Title = "Audio again", AutomationMode = "windows_update", UpdateIdentity = "B2" } }).ToList();

            // As InstallDriversAsync checks a selection: one finding per identity, then every rule of every item.
            Func<IEnumerable<Finding>, List<string>> refusals = selected => selected.GroupBy(DriverPermits713.Identity).Select(g => g.First()).SelectMany(DriverSafetyPolicy.Validate).ToList();
            Assert.Empty(refusals(scan.Findings));
            // One message, for the first finding of the pair; the twin is dropped before
            // validation.
            Assert.Equal(new[] { "Audio: отсутствует постоянный DRV-ID." }, refusals(batch));
        }

        [Fact]
        public void DeviceCountsAsUpdatedOnlyWithTheExpectedVersionReRead()
        {
            // Builds one device reading with the given version and problem code, with status OK
            // only when the code is 0.
            Func<string, int, Dictionary<string, DriverRecord>> reading = (version, problem) => new Dictionary<string, DriverRecord> { { "PCI\\DEV_1\\0", new DriverRecord { DeviceId = "PCI\\DEV_1\\0", Version = version, ProblemCode = problem, Status = problem == 0 ? "OK" : "Error" } } };
            var ids = new[] { "PCI\\DEV_1\\0" };
            var before = reading("1.0.0.1", 0);
            // The version changed to exactly the expected one and the device has no fault, so the
            // update is confirmed.
            Assert.True(DriverPostInstall719.Confirmed(ids, before, reading("2.0.0.0", 0), "2.0.0.0"));
            // A new version that is not the expected one is not enough.
            Assert.False(DriverPostInstall719.Confirmed(ids, before, reading("2.0.0.0", 0), "3.0"));
            // An unchanged version with no expected version is not a confirmation.
            Assert.False(DriverPostInstall719.Confirmed(ids, before, reading("1.0.0.1", 0), ""));
            // Problem code 10 fails the check even with the right version.
            Assert.False(DriverPostInstall719.Confirmed(ids, before, reading("2.0.0.0", 10), "2.0.0.0"));
            // A device that is not in the readings cannot be confirmed.
            Assert.False(DriverPostInstall719.Confirmed(new[] { "PCI\\OTHER\\0" }, before, reading("2.0.0.0", 0), "2.0.0.0"));
        }

        [Fact]
        public void ManifestPinsThePackageAndInstallRefusesAChangedFile()
        {
            // Packages live under Home in GarsaTor\Packages, where the manifest is written too.
            string folder = Path.Combine(Home, "GarsaTor", "Packages"); Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "OP-3-1.msi"); File.WriteAllText(file, "signed package");
            // The pin is the upper-case hex SHA-256 of different text from the file's content, so
            // the file cannot match it.
            string pinned; using (var sha = SHA256.Create()) pinned = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("original package"))).Replace("-", "");
            var finding = new Finding { PackageSha256 = pinned, SignerSubject = "CN=Vendor", SignerThumbprint = new string('d', 40), HardwareId = "PCI\\VEN_8086", TargetOs = "Windows 11 x64", ExpectedFileVersion = "2.0" };

            // The manifest is named after the operation, with a unique suffix.
            string manifest = VerifiedDriverPackageInstaller.CreateManifest(finding, file, "OP-3");
            Assert.StartsWith(Path.Combine(folder, "manifest-OP-3-"), manifest);
            // Each line is Base64 of UTF-8 text: file, hash, signer subject, thumbprint, an empty
            // field, expected version, hardware id and target OS.
            Assert.Equal(new[] { file, pinned, "CN=Vendor", finding.SignerThumbprint, "", "2.0", "PCI\\VEN_8086", "Windows 11 x64" },
                File.ReadAllLines(manifest).Select(line => Encoding.UTF8.GetString(Convert.FromBase64String(line))).ToArray());
            finding.SignerThumbprint = "";
            // Without a thumbprint no manifest is written.
            Assert.Throws<InvalidOperationException>(() => VerifiedDriverPackageInstaller.CreateManifest(finding, file, "OP-3"));

            // Install first matches the package to this Windows build and architecture (kernel32), which only Windows has.
            var refused = Record.Exception(() => VerifiedDriverPackageInstaller.Install(manifest));
            // Off Windows the kernel32 call fails to load, so a TypeLoadException is the expected
            // refusal.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) { Assert.IsAssignableFrom<TypeLoadException>(refused); return; }
            // If the package targets this system, install goes on to the hash check and fails on
            // the changed file; otherwise it stops at the target check.
            bool thisWindows = DriverCandidates719.TargetMatches(finding.TargetOs, DriverCandidates719.Architecture(), DriverCandidates719.WindowsBuild());
            Assert.Equal(thisWindows ? "SHA-256 OEM-пакета не совпал." : "Windows / архитектура не совпадают с пакетом.", refused.Message);
        }
    }
}
