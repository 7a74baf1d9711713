/*
 * Tests the service's side of enrollment and command handling. The first test writes a
 * machine-protected JSON enrollment file, reads it, saves it elsewhere and reads it back, then
 * checks that bad files are refused. The command tests give a CommandWorker a post delegate from
 * Calls, whose poll always returns the same command list and records every other post in order.
 * They then read the posted status updates per job id.
 */
extern alias service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using service::ElbeVio.Service;
using Xunit;

namespace ElbeVio.Tests
{
    public class ServiceProgramTests
    {
        /// <summary>
        /// Every field is set, and the API base is https, so only the capabilities vary between
        /// tests.
        /// </summary>
        static ServiceConfig Config(params string[] capabilities) => new ServiceConfig { ApiBase = "https://license-service.example/api/v1", ServiceToken = "svc-token", ServiceId = "svc-1", DeviceHash = "dev", Version = "7.14.0", Capabilities = capabilities };

        /// <summary>A stand-in transport that answers each poll with the given commands and records every update.</summary>
        sealed class Calls
        {
            public readonly List<Dictionary<string, object>> Updates = new List<Dictionary<string, object>>();
            public object[] Commands = new object[0];
            public Dictionary<string, object> Post(string path, Dictionary<string, object> body)
            {
                // Each poll returns the same Commands array, so a second Cycle sees the same jobs
                // again.
                if (path == "/service/commands/poll") return new Dictionary<string, object> { { "ok", true }, { "commands", Commands } };
                // Updates keeps posting order, which the tests index into directly.
                Updates.Add(body); return new Dictionary<string, object> { { "ok", true } };
            }
            /// <summary>
            /// Convert.ToInt64 is used because the boxed job_id may be an int or a long, and a
            /// direct unboxing cast would throw on a mismatch.
            /// </summary>
            public string[] StatusesOf(long id) => Updates.Where(u => Convert.ToInt64(u["job_id"]) == id).Select(u => (string)u["status"]).ToArray();
        }

        /// <summary>
        /// The lease token is derived from the id, for example 7 gives "lease-7", so the test can
        /// check that it is echoed back.
        /// </summary>
        static Dictionary<string, object> Command(long id, string type) => new Dictionary<string, object> { { "id", id }, { "job_type", type }, { "lease_token", "lease-" + id } };

        [Fact]
        public void EnrollmentWrittenByTheClientIsReadAndMoved()
        {
            // A fresh folder name per run keeps runs apart. Only the root is created, so Save must
            // create the "moved" subfolder itself.
            string folder = Path.Combine(Path.GetTempPath(), "elbevio-service-" + Guid.NewGuid().ToString("N")), source = Path.Combine(folder, "service-enrollment.bin"), target = Path.Combine(folder, "moved", "service.bin");
            Directory.CreateDirectory(folder);
            try
            {
                // The bytes as ServiceBridge.ConfigureAndInstall writes them.
                var written = new Dictionary<string, object> { { "api_base", "https://license-service.example/api/v1" }, { "service_token", "tok" }, { "service_id", "svc-9" }, { "device_hash", "abc" }, { "version", "7.14.0" }, { "capabilities", new[] { "command_receipt", "report", "scan" } } };
                // The file uses the LocalMachine scope with no extra entropy, which Read has to
                // decrypt.
                File.WriteAllBytes(source, ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(written)), null, DataProtectionScope.LocalMachine));
                ServiceConfig.Read(source).Save(target);
                var moved = ServiceConfig.Read(target);
                Assert.Equal(new[] { "https://license-service.example/api/v1", "tok", "svc-9", "abc", "7.14.0" }, new[] { moved.ApiBase, moved.ServiceToken, moved.ServiceId, moved.DeviceHash, moved.Version });
                Assert.Equal(new[] { "command_receipt", "report", "scan" }, moved.Capabilities);
                // The saved file must not hold the token as readable UTF-8 text.
                Assert.DoesNotContain("tok", Encoding.UTF8.GetString(File.ReadAllBytes(target)));

                // This config differs from a valid one by its http API base, so Read must refuse
                // it.
                var plain = Config("scan"); plain.ApiBase = "http://license-service.example/api/v1"; plain.Save(source);
                Assert.Throws<InvalidDataException>(() => ServiceConfig.Read(source));
                // A file that is not DPAPI-protected at all is refused as well.
                File.WriteAllText(source, "not protected");
                Assert.Throws<InvalidDataException>(() => ServiceConfig.Read(source));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void CommandOutsideTheEnrolledCapabilitiesIsRejectedAndReported()
        {
            // "report" is not enrolled, while "cleanup" is enrolled but not run by the service.
            var calls = new Calls { Commands = new object[] { Command(7, "report"), Command(8, "cleanup") } };
            new CommandWorker(Config("command_receipt", "scan", "cleanup"), calls.Post).Cycle();
            // Updates[1] and Updates[3] assume each command is delivered and then settled before
            // the next one starts.
            Assert.Equal(new[] { "delivered", "rejected" }, calls.StatusesOf(7));
            Assert.Equal("capability_not_enrolled", ((Dictionary<string, object>)calls.Updates[1]["result"])["error"]);
            Assert.Equal("lease-7", calls.Updates[1]["lease_token"]);
            // Enrolled, but not a diagnostic this program runs.
            Assert.Equal(new[] { "delivered", "rejected" }, calls.StatusesOf(8));
            Assert.Equal("not_supported_by_service", ((Dictionary<string, object>)calls.Updates[3]["result"])["error"]);
        }

        [Fact]
        public void DeliveredCommandIsAcknowledgedOnce()
        {
            var calls = new Calls { Commands = new object[] { Command(5, "scan") } };
            var worker = new CommandWorker(Config("command_receipt", "scan"), calls.Post);
            // The second poll returns job 5 again, yet it must not be reported as delivered a
            // second time.
            worker.Cycle(); worker.Cycle();
            var statuses = calls.StatusesOf(5);
            Assert.Equal(1, statuses.Count(s => s == "delivered"));
            Assert.Equal("delivered", statuses[0]);
            // The last status must be a terminal outcome after the delivered status.
            Assert.Contains(statuses.Last(), new[] { "succeeded", "failed" });
        }
    }
}
