/*
 * Tests driver scanning, matching and display filtering, then catalog enrichment, report upload
 * and health reporting against the per-test server. The in-memory helpers Scan and Update share
 * one hardware ID, so the update finding and the device record are linked through it.
 * ScanServerTests first fills server lists under Server.Gate, then calls the client, then reads
 * the server state back under the same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElbeVio.Stubs;
using ElbeVioCore;
using GarsaTor;
using Xunit;

namespace ElbeVio.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// The one hardware ID on both the device record and the update finding; the display filter
        /// reaches the device through it.
        /// </summary>
        const string Gpu = "PCI\\VEN_10DE&DEV_2484&SUBSYS_146710DE";

        static ScanResult Scan(string deviceClass = "Display", string version = "30.0.1.0", int? problem = 0)
        {
            var scan = new ScanResult();
            scan.DriverRecords.Add(new DriverRecord { DeviceId = "PCI\\DEV1", DeviceName = "NVIDIA GeForce RTX 3070", DeviceClass = deviceClass, Version = version, ProblemCode = problem, HardwareIds = { Gpu } });
            scan.HardwareIds.Add(Gpu);
            return scan;
        }

        /// <summary>
        /// A recommended driver update at 31.0.15.3179 for the Gpu hardware ID, with a non-empty
        /// UpdateIdentity.
        /// </summary>
        static Finding Update(string title = "NVIDIA - Display - 31.0.15.3179") => new Finding { Title = title, Version = "31.0.15.3179", Severity = "Рекомендуется", Kind = "Driver", HardwareId = Gpu, UpdateIdentity = "a1b2", AutomationMode = "windows_update", Source = "Windows Update" };

        [Fact]
        public void ScanKeepsTheFirstOfFindingsWithTheSameTitleAndSource()
        {
            // WMI, SetupAPI and Windows Update fail under Mono and are skipped, so the Lenovo list is
            // the only source of findings (on Linux the backslashed path is one file name).
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Lenovo\Vantage\AddinData\LenovoSystemUpdateAddin\session\available_updates.json");
            // WriteAllText does not create folders, so the directory is made first; the finally
            // block removes only the file.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The first two titles differ only in case (versions 6.0.1 then 6.0.2), and the third
            // is a BIOS entry; the scan has to keep 6.0.1 and give the BIOS title the BIOS kind.
            File.WriteAllText(file, "[{\"title\":\"Realtek Audio Driver\",\"Version\":\"6.0.1\"},{\"title\":\"REALTEK AUDIO DRIVER\",\"Version\":\"6.0.2\"},{\"title\":\"BIOS Update\",\"Version\":\"LZCN45WW\"}]");
            try
            {
                var result = SystemScanner.Scan();
                var audio = result.Findings.Where(f => f.Title.Equals("Realtek Audio Driver", StringComparison.OrdinalIgnoreCase)).ToList();
                Assert.Single(audio);
                Assert.Equal("6.0.1", audio[0].Version);
                Assert.Equal("BIOS", result.Findings.Single(f => f.Title == "BIOS Update").Kind);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ADeviceWithoutItsDriverTakesAnyVersion()
        {
            Assert.False(DriverCandidates719.Match(Update(), Scan(version: "32.0.0.0")).Installable);
            Assert.True(DriverCandidates719.Match(Update(), Scan(version: "", problem: 28)).Installable);
            // ProblemText puts the numeric code into its text, while a null code gives a fixed
            // text with no number.
            Assert.Equal("Windows: ошибка 28", Scan(problem: 28).DriverRecords[0].ProblemText);
            Assert.Equal("Состояние не получено", Scan(problem: null).DriverRecords[0].ProblemText);
        }

        [Fact]
        public void PackageTargetsMatchTheWindowsGeneration()
        {
            // Build 22631 belongs to Windows 11 and 19045 to Windows 10: a Windows 10 package is
            // refused on 22631 but accepted on 19045, and a package of the right generation still
            // fails on another architecture.
            Assert.True(DriverCandidates719.TargetMatches("Windows 11 x64", "x64", 22631));
            Assert.False(DriverCandidates719.TargetMatches("Windows 10 x64 version 1511", "x64", 22631));
            Assert.True(DriverCandidates719.TargetMatches("Windows 10 x64 version 1511", "x64", 19045));
            Assert.False(DriverCandidates719.TargetMatches("Windows 11 x64", "arm64", 22631));
        }

        [Fact]
        public void DriversListFiltersByCategory()
        {
            var scan = Scan(); var update = Update(); scan.Findings.Add(update);
            // "All" always matches; this update falls under Graphics / Gaming and Recommended but
            // not Audio or Optional.
            Assert.True(DriverDisplay718.Matches(update, "All", "", scan));
            Assert.True(DriverDisplay718.Matches(update, "Graphics / Gaming", "", scan));
            Assert.False(DriverDisplay718.Matches(update, "Audio", "", scan));
            Assert.True(DriverDisplay718.Matches(update, "Recommended", "", scan));
            Assert.False(DriverDisplay718.Matches(update, "Optional", "", scan));
            // Only the title and UpdateIdentity change here, which is enough to move the same
            // update into Optional.
            var optional = Update("NVIDIA optional driver"); optional.UpdateIdentity = "c3";
            Assert.True(DriverDisplay718.Matches(optional, "Optional", "", scan));
        }

        [Fact]
        public void DriversListSearchesTitleHardwareIdAndDevice()
        {
            var scan = Scan(); var update = Update(); scan.Findings.Add(update);
            // The query finds the device name held on the scan record, a piece of the hardware ID
            // regardless of case, and a version once its surrounding spaces are trimmed; text
            // found nowhere fails.
            Assert.True(DriverDisplay718.Matches(update, "All", "rtx 3070", scan));
            Assert.True(DriverDisplay718.Matches(update, "All", "dev_2484", scan));
            Assert.True(DriverDisplay718.Matches(update, "All", " 31.0.15 ", scan));
            Assert.False(DriverDisplay718.Matches(update, "All", "realtek", scan));
        }
    }

    [Collection("ElbeVioServer")]
    public class ScanServerTests : ServerTest
    {
        [Fact]
        public void EnrichmentTurnsServerMatchesIntoFindingsOfTheirMode()
        {
            const string hid = "USB\\VID_8087&PID_0032";
            var scan = new ScanResult { Manufacturer = "Dell Inc.", Model = "XPS 15" };
            scan.HardwareIds.Add(hid);
            scan.DriverRecords.Add(new DriverRecord { DeviceId = "USB\\BT1", DeviceName = "Intel Wireless Bluetooth", Version = "22.1.0.0", HardwareIds = { hid } });
            // Server lists are changed only while holding Server.Gate, the same lock the later
            // reads take.
            lock (Server.Gate)
            {
                Server.CatalogSources.Add(new Dictionary<string, object> { { "hardware_id", hid }, { "source_url", "https://www.intel.com/bt" }, { "source_name", "Intel Bluetooth" }, { "vendor", "Intel" } });
                Server.DriverRegistry.Add(new Dictionary<string, object> { { "hardware_id", hid }, { "vendor_name", "Intel" }, { "category", "bluetooth" }, { "official_url", "https://www.intel.com/drivers" } });
                // This registry row names another hardware ID, so exactly one Vendor finding is
                // expected.
                Server.DriverRegistry.Add(new Dictionary<string, object> { { "hardware_id", "USB\\OTHER" }, { "vendor_name", "X" }, { "official_url", "https://x.example" } });
                Server.Components.Add(new Dictionary<string, object> { { "component_name", "Microsoft Edge WebView2" }, { "vendor", "Microsoft" }, { "category", "runtime" }, { "official_url", "https://developer.microsoft.com/webview2" }, { "detection_hint", "Microsoft.EdgeWebView2Runtime" } });
                Server.OemAgents.Add(new Dictionary<string, object> { { "vendor", "Dell" }, { "agent_key", "dell_dcu" }, { "display_name", "Dell Command Update" }, { "official_url", "https://www.dell.com/dcu" } });
                // This agent's vendor does not match the scan's Manufacturer, so only dell_dcu
                // turns into an oem_agent finding.
                Server.OemAgents.Add(new Dictionary<string, object> { { "vendor", "Lenovo" }, { "agent_key", "lenovo_tvsu" } });
            }
            // Each matched source is expected to become a finding with its own mode: catalog gives
            // manual, registry gives auto_resolve titled with the device name, and a component
            // gives winget_package with its detection hint in OemAgentKey.
            CatalogService.Enrich(scan, null);
            Assert.Equal("manual", scan.Findings.Single(f => f.Kind == "SourceCatalog").AutomationMode);
            var vendor = scan.Findings.Single(f => f.Kind == "Vendor");
            Assert.Equal("auto_resolve", vendor.AutomationMode); Assert.Contains("Intel Wireless Bluetooth", vendor.Title);
            var component = scan.Findings.Single(f => f.Title == "Microsoft Edge WebView2");
            Assert.Equal("winget_package", component.AutomationMode); Assert.Equal("Microsoft.EdgeWebView2Runtime", component.OemAgentKey);
            Assert.Equal("dell_dcu", scan.Findings.Single(f => f.AutomationMode == "oem_agent").OemAgentKey);
            // Having no EnrichRegistry entry in SourceErrors shows the registry step ran without a
            // recorded failure.
            Assert.False(scan.SourceErrors.ContainsKey("EnrichRegistry"));
        }

        [Fact]
        public void ReportUploadGetsTheServersReportId()
        {
            lock (Server.Gate)
            {
                // The account and session are put straight into the server, so the upload runs
                // signed in without the sign-in flow.
                var account = new ElbeVioServer.Account { Id = 7, Email = "report@mail.example", Verified = true };
                Server.Accounts.Add(account); Server.Sessions["session-7"] = new ElbeVioServer.Session { Token = "session-7", Account = account };
            }
            LicenseClient.Token = "session-7";
            var response = LicenseClient.ApiPost("/reports", new Dictionary<string, object> { { "device_hash", LicenseClient.DeviceHash() }, { "consent_version", "7.11-user-report" }, { "report", new Dictionary<string, object> { { "model", "XPS 15" } } } });
            string id = Convert.ToString(response["report_id"]);
            // The client's report_id must be the only key the server stored, so the client passes
            // on the server's id.
            lock (Server.Gate) Assert.Equal(new[] { id }, Server.Reports.Keys);
        }

        [Fact]
        public void BackgroundHealthReachesTheServerLikeTheScans()
        {
            // A single disk factor of 25 points; Calculate runs before the report is sent.
            var health = new HealthReport(); health.factors.Add(new HealthFactor { key = "disk", points = 25 }); health.Calculate();
            TurnkeyClient.ReportHealth(health, new[] { "wmi" });
            lock (Server.Gate)
            {
                var stored = Server.HealthSnapshots.Single();
                // Health sent through ReportHealth is stored with a fixed source label, and its
                // factors and error list arrive unchanged.
                Assert.Equal("Плановая проверка", stored["source"]);
                Assert.Equal("disk", ((Dictionary<string, object>)((System.Collections.IList)((Dictionary<string, object>)stored["health"])["factors"])[0])["key"]);
                Assert.Equal(new object[] { "wmi" }, ((System.Collections.IEnumerable)stored["errors"]).Cast<object>());
            }
        }
    }
}
