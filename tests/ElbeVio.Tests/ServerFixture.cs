using System;
using System.IO;
using System.Net;
using ElbeVio.Stubs;
using GarsaTor;
using Xunit;

// The per-user folder that ServerTest switches (XDG_DATA_HOME) is process-wide, and the program's
// classes keep static state, so no two test classes run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElbeVio.Tests
{
    /// <summary>
    /// Tests that reach a server run one at a time in this collection: the program's session state
    /// (LicenseClient, Journal714) is static.
    /// </summary>
    [CollectionDefinition("ElbeVioServer", DisableParallelization = true)]
    public sealed class ServerCollection { }

    /// <summary>
    /// Base of a test that reaches a server: starts a fresh ElbeVioServer stand-in for the test, points
    /// the program's hosts at it (WebRequest.RegisterPrefix stands in for DNS, the addresses in the code
    /// stay as written), gives the test its own per-user folder and starts it signed out.
    /// Use: [Collection("ElbeVioServer")] public class XTests : ServerTest { ... Server ... Home ... }
    /// </summary>
    public abstract class ServerTest : IDisposable
    {
        static readonly string[] Hosts = { "license-server.example", "license-service.example", "service.example", "care-portal.example", "updates.example", "downloads.example" };
        static ElbeVioServer current;
        static ServerTest() { foreach (var host in Hosts) WebRequest.RegisterPrefix("https://" + host + "/", new Redirect()); }
        /// <summary>After a test ends its server is closed, so a late call fails as a network failure would.</summary>
        sealed class Redirect : IWebRequestCreate { public WebRequest Create(Uri uri) { return WebRequest.CreateDefault(current.Local(uri)); } }

        protected readonly ElbeVioServer Server = new ElbeVioServer();
        /// <summary>This test's %LOCALAPPDATA%: Mono resolves it from XDG_DATA_HOME (else $HOME/.local/share).</summary>
        protected readonly string Home = Path.Combine(Path.GetTempPath(), "elbevio-test-" + Guid.NewGuid().ToString("N"));
        readonly string savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        protected ServerTest()
        {
            current = Server;
            Directory.CreateDirectory(Home); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
            LicenseClient.Token = ""; LicenseClient.AccountId = 0; LicenseClient.Active = false; LicenseClient.LatestVersion = ""; LicenseClient.RequestPauseUntilUtc = DateTime.MinValue;
        }

        public void Dispose()
        {
            Server.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedDataHome);
            try { Directory.Delete(Home, true); } catch { }
        }
    }
}
