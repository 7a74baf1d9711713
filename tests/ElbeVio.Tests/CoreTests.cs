/*
 * Covers several small client pieces. It checks how loose JSON values become booleans, which
 * update URLs and release manifests are accepted, and how the service's command worker records its
 * last contact and error for ServiceManager. It also checks how a captured computer snapshot feeds
 * the devices page and the AI context, and how byte sizes are formatted. The extern alias gives
 * the service assembly's types the service:: prefix.
 */
extern alias service;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using GarsaTor;
using Xunit;

namespace ElbeVio.Tests
{
    public class CoreTests
    {
        [Fact]
        public void LooseJsonValuesReadAsBooleans()
        {
            // Bool(value, fallback): a real boolean is returned as is.
            Assert.True(LicenseClient.Bool(true, false));
            // Any non-zero number, including one given as text, and yes-like words in any letter
            // case with spaces trimmed read as true, even when the fallback is false.
            foreach (var yes in new object[] { 1, "1", "TRUE", " yes ", "On", "2.5", -3 }) Assert.True(LicenseClient.Bool(yes, false), Convert.ToString(yes));
            // Zero in any form, no-like words and the empty string read as false, even when the
            // fallback is true.
            foreach (var no in new object[] { false, 0, "0", "False", "no", "OFF", "", "0.0" }) Assert.False(LicenseClient.Bool(no, true), Convert.ToString(no));
            // Null gives the fallback.
            Assert.True(LicenseClient.Bool(null, true));
            // A word that is neither yes-like nor no-like gives the fallback.
            Assert.False(LicenseClient.Bool("maybe", false));
            Assert.True(LicenseClient.Bool("maybe", true));
        }

        [Fact]
        public void OnlyHttpsExeDownloadsOfTheUpdateHostAreAccepted()
        {
            Assert.True(UpdateTrust.IsDownloadUrl("https://updates.example/downloads/ElbeVio-7.15.0.exe"));
            // Refused in turn: plain http, an explicit port, user info, a host that only starts
            // with the update host, another path, a non-exe file, another host, and a relative
            // path.
            foreach (var url in new[] {
                "http://updates.example/downloads/ElbeVio.exe", "https://updates.example:8443/downloads/ElbeVio.exe", "https://user@updates.example/downloads/ElbeVio.exe",
                "https://updates.example.evil/downloads/ElbeVio.exe", "https://updates.example/other/ElbeVio.exe", "https://updates.example/downloads/ElbeVio.zip",
                "https://legacy-portal.example/downloads/ElbeVio.exe", "downloads/ElbeVio.exe" })
                Assert.False(UpdateTrust.IsDownloadUrl(url), url);
        }

        /// <summary>
        /// A release whose manifest is not signed by the owner's key is refused and leaves no hash
        /// behind, so no downloaded package verifies.
        /// </summary>
        [Fact]
        public void UnsignedOrForgedManifestVerifiesNoPackage()
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "package");
                // Sets the latest version and URL the client holds so they match the manifest
                // payload; only the signature is left to decide.
                LicenseClient.LatestVersion = "7.15.0"; LicenseClient.UpdateUrl = "https://updates.example/downloads/ElbeVio-7.15.0.exe";
                // Base64 of the JSON manifest naming the purpose, version, URL, hash and size.
                var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"purpose\":\"pulse-release\",\"version\":\"7.15.0\",\"url\":\"https://updates.example/downloads/ElbeVio-7.15.0.exe\",\"sha256\":\"x\",\"size\":7}"));
                var release = new Dictionary<string, object> { { "version", "7.15.0" }, { "sha256", "x" }, { "download_url", LicenseClient.UpdateUrl }, { "signed_manifest", new Dictionary<string, object> { { "payload", payload }, { "signature", Convert.ToBase64String(new byte[384]) } } } };
                // ReadManifest throws on the signature check, so no hash from this release is
                // kept.
                Assert.Throws<InvalidDataException>(() => UpdateTrust.ReadManifest(release));
                // With no accepted hash, VerifyPackage refuses any file and says the release is
                // not signed.
                Assert.Contains("не подписано", Assert.Throws<InvalidDataException>(() => UpdateTrust.VerifyPackage(file)).Message);
            }
            finally { File.Delete(file); }
        }

        /// <summary>What the service records is what the «Служба» page reads: an error, then a contact that clears it.</summary>
        [Fact]
        public void ServicePageShowsTheServicesLastContactAndError()
        {
            var config = new service::ElbeVio.Service.ServiceConfig { ApiBase = "https://license-service.example/api/v1", ServiceToken = "t", ServiceId = "svc", DeviceHash = "d", Version = "7.14.0", Capabilities = new[] { "command_receipt" } };
            // Every call to the server throws, so the cycle records that exception's message as
            // the service error.
            new service::ElbeVio.Service.CommandWorker(config, (path, body) => { throw new InvalidOperationException("сеть недоступна"); }).Cycle();
            Assert.Equal("сеть недоступна", ServiceManager.Read().Error);
            // A successful answer with no commands clears the error to an empty string and sets
            // the contact time.
            new service::ElbeVio.Service.CommandWorker(config, (path, body) => new Dictionary<string, object> { { "ok", true }, { "commands", new object[0] } }).Cycle();
            var view = ServiceManager.Read();
            Assert.Equal("", view.Error);
            // The contact time is stored as local time in the "dd.MM.yyyy HH:mm:ss" form and must
            // lie within the last minute.
            Assert.InRange(DateTime.Now - DateTime.ParseExact(view.LastContact, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture), TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// The devices page reads "hardware" as groups of field dictionaries and lists
        /// "collection_errors"; the AI context carries the health model it is given.
        /// </summary>
        [Fact]
        public void CapturedComputerFeedsDevicesPageAndAiContext()
        {
            // The hardware groups map each name to a list of field dictionaries; collection_errors
            // lists what could not be read.
            var exact = new Dictionary<string, object> { { "hardware", new Dictionary<string, object> { { "processor", new List<Dictionary<string, object>> { new Dictionary<string, object> { { "Name", "CPU X" }, { "NumberOfCores", 8 } } } } } }, { "collection_errors", new[] { "WMI: звук" } } };
            // The second argument is null here.
            ComputerContext714.Capture(new ScanResult { Manufacturer = "Acme" }, null, exact);
            var snapshot = ComputerContext714.Snapshot();
            var groups = Assert.IsType<Dictionary<string, object>>(snapshot["hardware"]);
            var cpu = Assert.IsType<Dictionary<string, object>>(((IEnumerable)groups["processor"]).Cast<object>().Single());
            Assert.Equal("CPU X", cpu["Name"]);
            Assert.Equal(new object[] { "WMI: звук" }, ((IEnumerable)snapshot["collection_errors"]).Cast<object>());
            // Health puts the report under "health" and the scan fields under "scan", with keys in
            // lower case.
            var health = ComputerContext714.Health(new ElbeVioCore.HealthReport { score = 80 });
            Assert.Equal(80, ((Dictionary<string, object>)health["health"])["score"]);
            Assert.Equal("Acme", ((Dictionary<string, object>)health["scan"])["manufacturer"]);
        }

        [Fact]
        public void SizesUseBinaryUnits()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // ru-RU uses a comma as the decimal separator, which the expected strings depend on.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            // -5 gives "0 Б"; 1023 stays in bytes; 1536 / 1024 = 1.5 gives "1,5 КБ"; 2 << 30 is 2
            // × 1024³, giving "2,0 ГБ".
            try { Assert.Equal(new[] { "0 Б", "1023 Б", "1,5 КБ", "2,0 ГБ" }, new[] { -5L, 1023L, 1536L, 2L << 30 }.Select(AdvancedFormat.Bytes)); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }
    }
}
