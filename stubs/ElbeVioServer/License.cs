// ElbeVioServer, licence area: a stand-in for the licence and release service. The licence part always
// refuses: /license/status and /license/activate never produce a lease, for any account, key or setting.
// /client/release finds no newer release: one needs the owner's signed manifest, which a stand-in can't make.
using System;
using System.Collections.Generic;

namespace ElbeVio.Stubs
{
    public sealed partial class ElbeVioServer
    {
        public sealed class Check { public string Path, DeviceHash, Detail; public long AccountId; }
        /// <summary>Every licence and release check the server answered, in order.</summary>
        public readonly List<Check> Checks = new List<Check>();

        void MapLicense()
        {
            Post("/license/status", c => Refuse(c, c.Str("license_challenge"), "license_inactive"));
            Post("/license/activate", c => Refuse(c, c.Str("code"), "invalid_license"));
            Get("/client/release", c =>
            {
                Version version;
                if (!Version.TryParse(c.Query["version"] ?? "", out version)) return Fail(400, "invalid_version");
                Checks.Add(new Check { Path = c.Path, DeviceHash = c.Query["device"] ?? "", Detail = version.ToString() });
                return Ok(new Dictionary<string, object> { { "ok", true }, { "current_version", version.ToString() } });
            });
        }

        /// <summary>An unknown session is unauthorized, one of another device is refused as such; every other answer refuses the licence.</summary>
        Reply Refuse(Call c, string detail, string error)
        {
            var session = SessionOf(c);
            if (session == null) return Fail(401, "unauthorized");
            Checks.Add(new Check { Path = c.Path, DeviceHash = c.Str("device_hash"), Detail = detail, AccountId = session.Account.Id });
            if (session.DeviceHash != c.Str("device_hash")) return Fail(403, "session_device_mismatch");
            return Fail(403, error);
        }
    }
}
