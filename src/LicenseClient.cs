/*
 * Keeps the signed-in account, licence, release offer, announcements and device commands in static
 * fields, and talks to the licence server over JSON. Each request goes through Post or ApiGet,
 * which respect a shared rate-limit pause, send the bearer token when there is one, and turn HTTP
 * failures into typed exceptions through WebFailure. Login, registration and email verification
 * end in CaptureSession, which stores the token and fetches /license/status; ReadLicense then
 * refills all licence-derived state. Results are saved in a per-user protected cache so
 * TryRestoreAndValidate can resume the session on the next start, and a device hash is derived
 * once and stored beside it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace GarsaTor
{
    public static class LicenseClient
    {
        /// <summary>
        /// Each request URL is this base with a path appended, so paths passed in must start with a
        /// slash, e.g. "/license/status".
        /// </summary>
        public const string ApiBase = "https://license-server.example/api/v1";
        /// <summary>
        /// Sent in status, activation, ticket and quota payloads, in the User-Agent header, in the
        /// command worker id and in the release query.
        /// </summary>
        public const string AppVersion = "7.14.0";
        /// <summary>
        /// One serializer is shared by every request and by the cache; 8 * 1024 * 1024 = 8,388,608
        /// characters is the longest body it will deserialize.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
        /// <summary>
        /// Empty means no session. CaptureSession sets it, TryRestoreAndValidate restores it from
        /// the cache, and it is cleared when the restored token is rejected outside a rate-limit
        /// pause.
        /// </summary>
        public static string Token = "";
        /// <summary>
        /// Role and UserName come from the user object in CaptureSession, defaulting to "user" and
        /// "User" when the object lacks them.
        /// </summary>
        public static string Role = "user";
        public static string UserName = "";
        /// <summary>
        /// Filled by ReadLicense, which uses "Trial" when the lease has no plan.
        /// </summary>
        public static string Plan = "";
        /// <summary>
        /// Each of the three counters is parsed from the lease, and a missing or non-integer value
        /// gives 0, e.g. "12" gives 12 and "12.5" gives 0.
        /// </summary>
        public static int DaysLeft = 0;
        public static int MinutesLeft = 0;
        public static int SecondsLeft = 0;
        /// <summary>
        /// Becomes true only when ReadLicense reads a truthy active flag. It is set false on failed
        /// restores and on a missing token in RefreshOnline.
        /// </summary>
        public static bool Active = false;
        public static string LicenseKind = "";
        public static string LicenseReason = "";
        public static string LicenseExpiresAt = "";
        public static string LicenseType = "individual";
        public static int MaxDevices = 1;
        public static int DriverInstallLimit = 0;
        public static int DriverInstallsUsed = 0;
        /// <summary>
        /// -1 stands for no count. That happens when the server sends null, or when it sends no
        /// count and the limit is 0; otherwise it is the server's number or limit minus used,
        /// floored at 0.
        /// </summary>
        public static int DriverInstallsRemaining = -1;
        public static string DriverQuotaResetsAt = "";
        /// <summary>
        /// Set from the user id at sign-in, then overwritten by account_id from the verified lease
        /// when present.
        /// </summary>
        public static long AccountId;
        /// <summary>
        /// Cleared and refilled from the lease on every ReadLicense; Limit reads it.
        /// </summary>
        public static readonly Dictionary<string, object> Entitlements = new Dictionary<string, object>();
        /// <summary>
        /// Cleared and refilled from the lease on every ReadLicense, so a feature the server stops
        /// listing disappears at the next status read.
        /// </summary>
        public static readonly Dictionary<string, object> EffectiveFeatures = new Dictionary<string, object>();
        public static string LatestVersion = "";

        /// <summary>
        /// A feature counts only while the licence is active, UpdateTrust reports a valid lease,
        /// and its value reads as true through Bool. For example, 1 or "on" enables it; "off", 0 or
        /// "" does not.
        /// </summary>
        public static bool FeatureAvailable(string key)
        {
            return Active && UpdateTrust.LeaseValid && EffectiveFeatures.ContainsKey(key) && Bool(EffectiveFeatures[key], false);
        }
        /// <summary>
        /// The Update fields describe the release offer. ReadRelease resets all of them before
        /// reading, so a response without a release clears an earlier offer.
        /// </summary>
        public static string UpdateUrl = "";
        public static string UpdateSha256 = "";
        public static string UpdateSignerSubject = "";
        public static string UpdateSignerThumbprint = "";
        public static string UpdateNotes = "";
        public static bool UpdateMandatory = false;
        /// <summary>
        /// Kept when the release does not name a verification mode.
        /// </summary>
        public static string UpdateVerificationMode = "https_sha256";
        public static long UpdateFileSize = 0;
        public static bool UpdateAutoLaunch = true;
        /// <summary>
        /// Set by WebFailure after an HTTP 429. Until this moment passes, Post and ApiGet throw
        /// ServerRejectedException without sending anything; DateTime.MinValue means no pause.
        /// </summary>
        public static DateTime RequestPauseUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Holds at most five rows, refilled on each ReadLicense.
        /// </summary>
        public static readonly List<Dictionary<string, object>> Announcements = new List<Dictionary<string, object>>();
        /// <summary>
        /// Filled both by ReadDeviceCommands (up to 10 rows) and by PollDeviceCommandsV2 (up to 20
        /// rows). Each clears the list first, so it holds whatever ran last.
        /// </summary>
        public static readonly List<Dictionary<string, object>> DeviceCommands = new List<Dictionary<string, object>>();

        /// <summary>
        /// Only checks that a token is present, not that the server still accepts it.
        /// </summary>
        public static bool HasSession { get { return !string.IsNullOrWhiteSpace(Token); } }
        /// <summary>
        /// Converts loosely typed JSON values to a flag. Real booleans pass through; "1", "true",
        /// "yes" and "on" are true; "0", "false", "no", "off" and "" are false, ignoring case and
        /// surrounding spaces. Anything else is tried as a number, else defaultValue. For example,
        /// "2.5" gives true, "0.0" gives false and "maybe" gives defaultValue.
        /// </summary>
        public static bool Bool(object value, bool defaultValue)
        {
            if (value == null) return defaultValue;
            if (value is bool) return (bool)value;
            string s = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase) || s.Equals("on", StringComparison.OrdinalIgnoreCase)) return true;
            if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase) || s.Equals("no", StringComparison.OrdinalIgnoreCase) || s.Equals("off", StringComparison.OrdinalIgnoreCase) || s == "") return false;
            double number;
            // NumberStyles.Any also accepts forms such as "1e3" or "-0"; any nonzero magnitude
            // counts as true.
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out number)) return Math.Abs(number) > double.Epsilon;
            return defaultValue;
        }

        /// <summary>
        /// Parses a raw JSON body and returns it only when the server set ok; otherwise the
        /// server's error text is thrown, as for the release check.
        /// </summary>
        public static Dictionary<string, object> Ok(string json)
        {
            // An empty result stands in when no dictionary comes back, and it then fails the ok
            // check like any other response without ok.
            var response = ElbeVioEndpoints.MigrateData(Json.Deserialize<Dictionary<string, object>>(json)) ?? new Dictionary<string, object>();
            if (!response.ContainsKey("ok") || !Bool(response["ok"], false)) throw new ServerRejectedException(Error(response));
            return response;
        }
        /// <summary>
        /// The entitlement the server granted for a feature (from the licence lease), or null when
        /// it granted none.
        /// </summary>
        public static object Limit(string feature) { object value; return Entitlements.TryGetValue(feature, out value) ? value : null; }
        /// <summary>
        /// Runs one account call off the UI thread. Success means the server answered ok; a
        /// rejection or network failure becomes an unsuccessful result with its message.
        /// </summary>
        static System.Threading.Tasks.Task<ApiResult> Call(Func<Dictionary<string, object>> request, string itemsKey = "")
        {
            // The work runs on the thread pool. Any exception from the request or from reading its
            // response is caught below and ends in Message, with Success false, rather than
            // faulting the task.
            return System.Threading.Tasks.Task.Run(delegate
            {
                var result = new ApiResult();
                try
                {
                    var r = request();
                    // Success needs a truthy ok. On success Message is the server's message, or
                    // empty; on failure it is the text chosen by Error.
                    result.Success = r.ContainsKey("ok") && Bool(r["ok"], false);
                    result.Message = result.Success ? Convert.ToString(r.ContainsKey("message") ? r["message"] : "") : Error(r);
                    // Rows are collected only when an itemsKey was given and its value is a list;
                    // entries that are not JSON objects are skipped. For example, [{"id":1}, 5]
                    // yields one item.
                    var items = itemsKey.Length > 0 && r.ContainsKey(itemsKey) ? r[itemsKey] as IEnumerable : null;
                    if (items != null) foreach (var item in items) { var row = item as Dictionary<string, object>; if (row != null) result.Items.Add(row); }
                    // A missing url gives an empty string, which fails TryCreate and leaves
                    // RedirectUrl empty.
                    string url = Convert.ToString(r.ContainsKey("url") ? r["url"] : ""); Uri safe;
                    // Only an absolute https link is handed on to be opened in the browser.
                    if (Uri.TryCreate(url, UriKind.Absolute, out safe) && safe.Scheme == Uri.UriSchemeHttps) result.RedirectUrl = safe.AbsoluteUri;
                }
                catch (Exception ex) { result.Success = false; result.Message = ex.Message; }
                return result;
            });
        }
        /// <summary>
        /// Lists this account's sessions from the rows under "sessions".
        /// </summary>
        public static System.Threading.Tasks.Task<ApiResult> MySessionsAsync() { return Call(() => ApiGet("/sessions"), "sessions"); }
        /// <summary>
        /// The result only reports whether the server accepted the revocation.
        /// </summary>
        public static System.Threading.Tasks.Task<ApiResult> RevokeSessionAsync(string sessionId) { return Call(() => ApiPost("/sessions/revoke", new Dictionary<string, object> { { "session_id", sessionId } })); }
        /// <summary>
        /// Asks /account-link for a one-time portal link of this session; returnTo is the portal
        /// page to land on, empty for the start page.
        /// </summary>
        public static System.Threading.Tasks.Task<ApiResult> CreateWebSessionAsync(string returnTo)
        {
            return Call(delegate
            {
                var r = ApiPost("/account-link", new Dictionary<string, object> { { "device_hash", DeviceHash() }, { "return_to", returnTo ?? "" } });
                if (!r.ContainsKey("ok")) r["ok"] = r.ContainsKey("url");
                return r;
            });
        }
        /// <summary>
        /// Opens a support ticket of the given kind; the message shows its number.
        /// </summary>
        public static System.Threading.Tasks.Task<ApiResult> OpenTicketAsync(string kind, Dictionary<string, object> details, string subject)
        {
            return Call(delegate
            {
                var r = ApiPost("/support/tickets", new Dictionary<string, object> { { "device_hash", DeviceHash() }, { "category", kind }, { "subject", subject }, { "details", details ?? new Dictionary<string, object>() }, { "app_version", AppVersion } });
                // The ticket id replaces any server message, e.g. ticket_id 42 gives "TICKET-42",
                // which Call shows on success.
                if (r.ContainsKey("ticket_id")) r["message"] = "TICKET-" + Convert.ToString(r["ticket_id"]);
                return r;
            });
        }

        /// <summary>
        /// Resumes the cached session at start-up and reports whether the licence is active.
        /// Without a cache or a cached token it returns false and makes no request. Network
        /// failures, maintenance, and rejections during a rate-limit pause are rethrown with the
        /// cache kept, so the caller can retry later. Any other failure deletes the cache and
        /// token.
        /// </summary>
        public static bool TryRestoreAndValidate()
        {
            var cache = LoadCache();
            if (cache == null || !cache.ContainsKey("token")) return false;
            Token = Convert.ToString(cache["token"]);
            try
            {
                var response = Post("/license/status", StatusPayload(), Token);
                // The cache is rewritten in both cases, because an inactive licence still leaves a
                // valid session.
                if (ReadLicense(response)) { SaveCache(); return true; }
                SaveCache(); return false;
            }
            catch (NetworkUnavailableException)
            {
                Active = false;
                throw;
            }
            catch (MaintenanceException713)
            {
                Active = false;
                throw;
            }
            catch (ServerRejectedException)
            {
                // While paused, Post itself throws this exception without contacting the server,
                // so that rejection says nothing about the token and the cache is kept.
                if (DateTime.UtcNow < RequestPauseUntilUtc) { Active = false; throw; }
                DeleteCache();
                Token = "";
                Active = false;
                return false;
            }
            catch
            {
                // Reached by other failures, including the InvalidOperationException ReadLicense
                // throws for a status answer without ok, and the two-factor or email-verification
                // exceptions from WebFailure.
                DeleteCache();
                Token = "";
                Active = false;
                return false;
            }
        }
        /// <summary>
        /// Re-reads the licence with the current token and saves the cache. Request failures
        /// propagate from Post before ReadLicense runs, so Active then keeps its previous value.
        /// </summary>
        public static bool RefreshOnline()
        {
            if (string.IsNullOrWhiteSpace(Token)) { Active = false; return false; }
            var response = Post("/license/status", StatusPayload(), Token);
            bool active = ReadLicense(response);
            SaveCache();
            return active;
        }

        /// <summary>
        /// Returns the server's answer as is; the caller has to read ok and the quota fields
        /// itself.
        /// </summary>
        public static Dictionary<string, object> CheckDriverQuota(int requested)
        {
            return Post("/drivers/quota/check", new Dictionary<string, object> { { "device_hash", DeviceHash() }, { "requested_count", requested }, { "app_version", AppVersion } }, Token);
        }

        /// <summary>
        /// Fetches pending commands for this device into DeviceCommands.
        /// </summary>
        public static void PollDeviceCommandsV2()
        {
            var response = Post("/device-commands/poll", new Dictionary<string, object>
            {
                { "device_hash", DeviceHash() },
                { "worker_id", "UI-" + DeviceHash().Substring(0, 16) + "-" + AppVersion },
                { "limit", 10 }
            }, Token);
            // Cleared before the answer is checked, so a response without commands leaves the list
            // empty. The server is asked for 10, and at most 20 rows are kept.
            DeviceCommands.Clear();
            if (response.ContainsKey("commands") && response["commands"] != null)
            {
                var items = response["commands"] as System.Collections.IEnumerable;
                if (items != null)
                foreach (var item in items)
                {
                    var command = item as Dictionary<string, object>;
                    if (command != null && DeviceCommands.Count < 20) DeviceCommands.Add(command);
                }
            }
        }

        /// <summary>
        /// Reports progress or the result of a command. With a lease token it uses update-v2 and
        /// adds the lease and worker id; without one it uses the plain update route. A null result
        /// is sent as an empty object.
        /// </summary>
        public static Dictionary<string, object> UpdateDeviceCommand(int jobId, string status, Dictionary<string, object> result, string leaseToken = "", bool consentGranted = false)
        {
            if (!string.IsNullOrWhiteSpace(leaseToken))
                return Post("/device-commands/update-v2", new Dictionary<string, object>
                {
                    { "job_id", jobId },
                    { "device_hash", DeviceHash() },
                    { "lease_token", leaseToken },
                    { "status", status },
                    { "consent_granted", consentGranted },
                    { "worker_id", "UI-" + DeviceHash().Substring(0, 16) + "-" + AppVersion },
                    { "result", result ?? new Dictionary<string, object>() }
                }, Token);
            return Post("/device-commands/update", new Dictionary<string, object>
            {
                { "job_id", jobId },
                { "device_hash", DeviceHash() },
                { "status", status },
                { "consent_granted", consentGranted },
                { "result", result ?? new Dictionary<string, object>() }
            }, Token);
        }

        /// <summary>
        /// Asks for the current release without the bearer token, passing the escaped version and
        /// device hash in the query. A non-ok answer throws, and the return value tells whether any
        /// version was offered. ReadRelease runs either way, so a missing release clears the Update
        /// fields.
        /// </summary>
        public static bool RefreshReleasePublic()
        {
            string path = "/client/release?version=" + Uri.EscapeDataString(AppVersion) + "&device=" + Uri.EscapeDataString(DeviceHash());
            var response = ApiGet(path, false);
            if (!response.ContainsKey("ok") || !Bool(response["ok"], false)) throw new ServerRejectedException(Error(response));
            ReadRelease(response);
            return !string.IsNullOrWhiteSpace(LatestVersion);
        }
        /// <summary>
        /// The first attempt sends an empty two-factor code. If the server demands one, WebFailure
        /// throws TwoFactorNeededException and the caller calls again with the code. A successful
        /// body that still asks for email verification throws EmailVerificationNeededException;
        /// otherwise CaptureSession signs in.
        /// </summary>
        public static Dictionary<string, object> Login(string email, string password, string twoFactorCode = "")
        {
            var r = Post("/auth/login", new Dictionary<string, object> { { "two_factor_code", twoFactorCode }, { "email", email }, { "password", password }, { "device_hash", DeviceHash() }, { "hardware_serial", HardwareSerial() } }, "");
            if (r.ContainsKey("verification_required") && Bool(r["verification_required"], false)) throw new EmailVerificationNeededException();
            CaptureSession(r); return r;
        }
        /// <summary>
        /// Follows the same path as Login, including the verification check and CaptureSession.
        /// </summary>
        public static Dictionary<string, object> Register(string name, string email, string password)
        {
            var r = Post("/auth/register", new Dictionary<string, object> { { "name", name }, { "email", email }, { "password", password }, { "device_hash", DeviceHash() }, { "hardware_serial", HardwareSerial() } }, "");
            if (r.ContainsKey("verification_required") && Bool(r["verification_required"], false)) throw new EmailVerificationNeededException();
            CaptureSession(r); return r;
        }
        // The «Игры» page: catalogue, play, save and entries. A list that cannot be read comes back
        // empty (the page then says so); a single call reports its failure in ApiResult.
        public static System.Threading.Tasks.Task<List<Dictionary<string, object>>> ListGamesAsync() { return Call(() => ApiGet("/games"), "games").ContinueWith(t => t.Result.Items); }
        /// <summary>
        /// Rows under "entries", or an empty list when the call fails.
        /// </summary>
        public static System.Threading.Tasks.Task<List<Dictionary<string, object>>> ListGameEntriesAsync() { return Call(() => ApiGet("/games/entries"), "entries").ContinueWith(t => t.Result.Items); }
        // The server names the game's executable, so the sessions the game journal observes are
        // counted as this game's local playtime.
        public static System.Threading.Tasks.Task<ApiResult> PlayGameAsync(string slug) { return Call(() => { var r = ApiPost("/games/play", new Dictionary<string, object> { { "slug", slug }, { "device_hash", DeviceHash() } }); LocalPlayProfile.Link(slug, Convert.ToString(r.ContainsKey("executable") ? r["executable"] : "")); return r; }); }
        public static System.Threading.Tasks.Task<ApiResult> SaveGameAsync(string slug, string name, string description, string category, string officialUrl) { return Call(() => ApiPost("/games/save", new Dictionary<string, object> { { "slug", slug }, { "name", name }, { "description", description }, { "category", category }, { "official_url", officialUrl } })); }
        /// <summary>
        /// The activate answer is not read here; only HTTP failures surface from Post. The result
        /// is the licence state from a fresh status read, which RefreshOnline already saves.
        /// </summary>
        public static bool Activate(string code)
        {
            Post("/license/activate", new Dictionary<string, object> { { "code", code }, { "device_hash", DeviceHash() }, { "device_name", Environment.MachineName }, { "os_version", Environment.OSVersion.VersionString }, { "app_version", AppVersion } }, Token);
            bool active = RefreshOnline(); if (active) SaveCache(); return active;
        }
        /// <summary>
        /// A correct code signs the user in through CaptureSession, as Login does.
        /// </summary>
        public static void VerifyEmail(string email, string password, string code)
        {
            var r = Post("/auth/verify-email", new Dictionary<string, object> { { "email", email }, { "password", password }, { "code", code }, { "device_hash", DeviceHash() }, { "hardware_serial", HardwareSerial() } }, "");
            CaptureSession(r);
        }
        /// <summary>
        /// The response body is ignored; only HTTP failures surface as exceptions.
        /// </summary>
        public static void ResendEmail(string email, string password)
        {
            Post("/auth/resend-verification", new Dictionary<string, object> { { "email", email }, { "password", password } }, "");
        }

        /// <summary>
        /// Signs in from a login, register or verify answer. The answer needs a token, otherwise
        /// the server's error text is thrown. Missing user fields fall back to 0, "user" and
        /// "User". The token and user fields are set before the status request, so they remain set
        /// if that request then throws.
        /// </summary>
        private static void CaptureSession(Dictionary<string, object> response)
        {
            if (!response.ContainsKey("token")) throw new InvalidOperationException(Error(response));
            Token = Convert.ToString(response["token"]);
            var user = Dict(response, "user");
            AccountId = user.ContainsKey("id") ? Convert.ToInt64(user["id"]) : 0;
            Role = Convert.ToString(user.ContainsKey("role") ? user["role"] : "user");
            UserName = Convert.ToString(user.ContainsKey("display_name") ? user["display_name"] : "User");
            var license = Post("/license/status", StatusPayload(), Token);
            ReadLicense(license); SaveCache();
        }
        /// <summary>
        /// Throws for a status answer without a truthy ok. Otherwise it reads the licence fields
        /// from the dictionary returned by UpdateTrust.VerifyLease and returns Active.
        /// </summary>
        private static bool ReadLicense(Dictionary<string, object> response)
        {
            if (!response.ContainsKey("ok") || !Bool(response["ok"], false)) throw new InvalidOperationException(Error(response));
            var lic = UpdateTrust.VerifyLease(response);
            if (lic.ContainsKey("account_id")) AccountId = Convert.ToInt64(lic["account_id"]);
            Active = lic.ContainsKey("active") && Bool(lic["active"], false);
            Plan = Convert.ToString(lic.ContainsKey("plan") ? lic["plan"] : "Trial");
            int d; DaysLeft = int.TryParse(Convert.ToString(lic.ContainsKey("days_left") ? lic["days_left"] : "0"), out d) ? d : 0;
            int m; MinutesLeft = int.TryParse(Convert.ToString(lic.ContainsKey("minutes_left") ? lic["minutes_left"] : "0"), out m) ? m : 0;
            int s; SecondsLeft = int.TryParse(Convert.ToString(lic.ContainsKey("seconds_left") ? lic["seconds_left"] : "0"), out s) ? s : 0;
            LicenseKind = Convert.ToString(lic.ContainsKey("kind") ? lic["kind"] : "");
            LicenseReason = Convert.ToString(lic.ContainsKey("reason") ? lic["reason"] : "");
            LicenseExpiresAt = Convert.ToString(lic.ContainsKey("expires_at") ? lic["expires_at"] : "");
            LicenseType = Convert.ToString(lic.ContainsKey("license_type") ? lic["license_type"] : "individual");
            // devices is reused as the parse target for the three following counters.
            int devices; MaxDevices = int.TryParse(Convert.ToString(lic.ContainsKey("max_devices") ? lic["max_devices"] : "1"), out devices) ? devices : 1;
            DriverInstallLimit = int.TryParse(Convert.ToString(lic.ContainsKey("driver_install_limit") ? lic["driver_install_limit"] : "0"), out devices) ? devices : 0;
            DriverInstallsUsed = int.TryParse(Convert.ToString(lic.ContainsKey("driver_installs_used") ? lic["driver_installs_used"] : "0"), out devices) ? devices : 0;
            // Example: with no remaining count, limit 5 and used 7 give Math.Max(0, -2) = 0, and
            // limit 0 gives -1. When the key is present, null gives -1 and any other value is
            // converted directly.
            DriverInstallsRemaining = lic.ContainsKey("driver_installs_remaining") ? (lic["driver_installs_remaining"] == null ? -1 : Convert.ToInt32(lic["driver_installs_remaining"])) : (DriverInstallLimit == 0 ? -1 : Math.Max(0, DriverInstallLimit - DriverInstallsUsed));
            DriverQuotaResetsAt = Convert.ToString(lic.ContainsKey("driver_quota_resets_at") ? lic["driver_quota_resets_at"] : "");
            // A lease without effective_features leaves the set empty, so FeatureAvailable is
            // false for every key.
            EffectiveFeatures.Clear();
            foreach (var item in Dict(lic, "effective_features")) EffectiveFeatures[item.Key] = item.Value;
            Entitlements.Clear(); var e = Dict(lic, "entitlements");
            foreach (var item in e) Entitlements[item.Key] = item.Value;
            // The release, announcements and commands come from the outer response, not from the
            // verified lease dictionary.
            ReadRelease(response);
            ReadAnnouncements(response);
            ReadDeviceCommands(response);
            return Active;
        }

        /// <summary>
        /// Keeps the first five object rows. The list is cleared even when the response has no
        /// announcements.
        /// </summary>
        private static void ReadAnnouncements(Dictionary<string, object> response)
        {
            Announcements.Clear();
            if (!response.ContainsKey("announcements") || response["announcements"] == null) return;
            var items = response["announcements"] as IEnumerable;
            if (items == null) return;
            foreach (var item in items)
            {
                var row = item as Dictionary<string, object>;
                if (row != null && Announcements.Count < 5) Announcements.Add(row);
            }
        }

        /// <summary>
        /// Keeps the first ten object rows, replacing whatever PollDeviceCommandsV2 stored.
        /// </summary>
        private static void ReadDeviceCommands(Dictionary<string, object> response)
        {
            DeviceCommands.Clear();
            if (!response.ContainsKey("device_commands") || response["device_commands"] == null) return;
            var items = response["device_commands"] as IEnumerable;
            if (items == null) return;
            foreach (var item in items)
            {
                var row = item as Dictionary<string, object>;
                if (row != null && DeviceCommands.Count < 10) DeviceCommands.Add(row);
            }
        }

        /// <summary>
        /// Resets every Update field to its default first, so only what this release states
        /// survives. UpdateTrust.ReadManifest sees the release before the fields are read.
        /// </summary>
        private static void ReadRelease(Dictionary<string, object> response)
        {
            var release = Dict(response, "release");
            LatestVersion = ""; UpdateUrl = ""; UpdateSha256 = ""; UpdateSignerSubject = ""; UpdateSignerThumbprint = ""; UpdateNotes = ""; UpdateMandatory = false; UpdateVerificationMode = "https_sha256"; UpdateFileSize = 0; UpdateAutoLaunch = true;
            if (release.Count == 0) return;
            UpdateTrust.ReadManifest(release);
            LatestVersion = Convert.ToString(release.ContainsKey("version") ? release["version"] : "");
            UpdateUrl = Convert.ToString(release.ContainsKey("download_url") ? release["download_url"] : "");
            // Hash and thumbprint are normalised for comparison: the hash is lower-cased, and "ab
            // cd" as thumbprint becomes "ABCD".
            UpdateSha256 = Convert.ToString(release.ContainsKey("sha256") ? release["sha256"] : "").ToLowerInvariant();
            UpdateSignerSubject = Convert.ToString(release.ContainsKey("signer_subject") ? release["signer_subject"] : "").Trim();
            UpdateSignerThumbprint = Convert.ToString(release.ContainsKey("signer_thumbprint") ? release["signer_thumbprint"] : "").Replace(" ", "").ToUpperInvariant();
            UpdateNotes = Convert.ToString(release.ContainsKey("release_notes") ? release["release_notes"] : "");
            UpdateMandatory = release.ContainsKey("is_mandatory") && Bool(release["is_mandatory"], false);
            UpdateVerificationMode = Convert.ToString(release.ContainsKey("verification_mode") ? release["verification_mode"] : "https_sha256");
            long fileSize; UpdateFileSize = long.TryParse(Convert.ToString(release.ContainsKey("file_size") ? release["file_size"] : "0"), out fileSize) ? fileSize : 0;
            // Auto-launch stays on when the key is absent or unreadable; Bool's default of true
            // covers values such as "maybe".
            UpdateAutoLaunch = !release.ContainsKey("auto_launch") || Bool(release["auto_launch"], true);
        }

        /// <summary>
        /// Like ApiPost, but with a caller-supplied token in place of the stored one.
        /// </summary>
        public static Dictionary<string, object> ApiPostForSession(string path, Dictionary<string, object> payload, string token)
        {
            return Post(path, payload, token);
        }

        /// <summary>
        /// Uses the stored token; the rate-limit pause and WebFailure mapping apply as in every
        /// Post.
        /// </summary>
        public static Dictionary<string, object> ApiPost(string path, Dictionary<string, object> payload)
        {
            return Post(path, payload, Token);
        }
        public static Dictionary<string, object> ApiGet(string path)
        {
            return ApiGet(path, true);
        }
        /// <summary>
        /// authenticated false leaves out the Authorization header, as the public release check
        /// needs.
        /// </summary>
        private static Dictionary<string, object> ApiGet(string path, bool authenticated)
        {
            // Fails fast during a pause. The remaining seconds are rounded up with a minimum of 1,
            // e.g. 4.2 s left is reported as 5.
            if (DateTime.UtcNow < RequestPauseUntilUtc)
                throw new ServerRejectedException("Сервер временно ограничил частоту запросов. Повтор через " + Math.Max(1, (int)Math.Ceiling((RequestPauseUntilUtc - DateTime.UtcNow).TotalSeconds)) + " сек.");
            // Sets TLS 1.2 for the whole process before each request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var req = (HttpWebRequest)WebRequest.Create(ApiBase + path);
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            // A redirect is not followed, and no response is taken from a cache.
            req.AllowAutoRedirect = false; req.Method = "GET"; req.Accept = "application/json"; req.UserAgent = "GarsaTor/" + AppVersion;
            // GET sets only the 12-second Timeout; Post also sets ReadWriteTimeout.
            req.Timeout = 12000;
            if (authenticated && !string.IsNullOrWhiteSpace(Token)) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
            try
            {
                using (var res = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    return ElbeVioEndpoints.MigrateData(Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()));
            }
            catch (WebException ex)
            {
                throw WebFailure(ex);
            }
        }

        private static Dictionary<string, object> Post(string path, Dictionary<string, object> payload, string token)
        {
            if (DateTime.UtcNow < RequestPauseUntilUtc)
                throw new ServerRejectedException("Сервер временно ограничил частоту запросов. Повтор через " + Math.Max(1, (int)Math.Ceiling((RequestPauseUntilUtc - DateTime.UtcNow).TotalSeconds)) + " сек.");
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The payload is sent as UTF-8 JSON in the request body.
            byte[] raw = Encoding.UTF8.GetBytes(Json.Serialize(payload));
            var req = (HttpWebRequest)WebRequest.Create(ApiBase + path);
            req.AllowAutoRedirect = false; req.Method = "POST"; req.ContentType = "application/json"; req.Accept = "application/json"; req.UserAgent = "GarsaTor/" + AppVersion;
            req.Timeout = 12000; req.ReadWriteTimeout = 12000;
            if (!string.IsNullOrWhiteSpace(token)) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            try
            {
                // A WebException from writing the body or from reading the response is mapped by
                // WebFailure.
                using (var stream = req.GetRequestStream()) stream.Write(raw, 0, raw.Length);
                using (var res = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    return ElbeVioEndpoints.MigrateData(Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()));
            }
            catch (WebException ex)
            {
                throw WebFailure(ex);
            }
        }
        /// <summary>
        /// Turns a failed request into the exception callers catch. No HTTP response, as after a
        /// timeout or refused connection, gives NetworkUnavailableException. Otherwise the JSON
        /// body picks the exception, checked in this order: two-factor, email verification,
        /// maintenance, then ServerRejectedException with the server's text.
        /// </summary>
        private static Exception WebFailure(WebException ex)
        {
            var failed = ex.Response as HttpWebResponse;
            if (failed == null) return new NetworkUnavailableException("Сервер недоступен: " + ex.Message, ex);
            // Only integer Retry-After values are understood; a date or a missing header leaves 0.
            int retryAfter = 0; int.TryParse(failed.Headers["Retry-After"], out retryAfter);
            if (failed.StatusCode == (HttpStatusCode)429)
            {
                // A 429 without a usable delay pauses for 30 s; a longer delay is capped at 300 s
                // for the pause, e.g. Retry-After 45 pauses 45 s.
                if (retryAfter <= 0) retryAfter = 30;
                RequestPauseUntilUtc = DateTime.UtcNow.AddSeconds(Math.Min(300, retryAfter));
            }
            try
            {
                // The failed response is disposed once its body has been read.
                using (failed)
                using (var reader = new StreamReader(failed.GetResponseStream(), Encoding.UTF8))
                {
                    string body = reader.ReadToEnd();
                    var parsed = Json.Deserialize<Dictionary<string, object>>(body);
                    if (parsed.ContainsKey("two_factor_required") && Bool(parsed["two_factor_required"], false))
                        return new TwoFactorNeededException();
                    if (parsed.ContainsKey("verification_required") && Bool(parsed["verification_required"], false))
                        return new EmailVerificationNeededException();
                    if (Convert.ToString(parsed.ContainsKey("error") ? parsed["error"] : "") == "app_maintenance")
                        return new MaintenanceException713(Error(parsed));
                    string serverMessage = Error(parsed);
                    // With no error code and no message, Error yields "unknown_error", which is
                    // replaced by a text naming the status, e.g. 500.
                    if (serverMessage == "unknown_error") serverMessage = "Сервер вернул ошибку HTTP " + (int)failed.StatusCode + " без описания.";
                    return new ServerRejectedException(serverMessage + (failed.StatusCode == (HttpStatusCode)429 ? " Повтор через " + retryAfter + " сек." : ""));
                }
            }
            catch (Exception parseError)
            {
                if (parseError is ServerRejectedException) return parseError;
                return new ServerRejectedException(failed.StatusCode == (HttpStatusCode)429 ? "Слишком много запросов. ElbeVio автоматически подождёт " + retryAfter + " сек." : "Сервер отклонил запрос HTTP " + (int)failed.StatusCode + ". Проверьте /api/v1/health и миграцию 7.11.");
            }
        }

        /// <summary>
        /// Missing keys and non-object values both give an empty dictionary, so callers can read
        /// from the result without null checks.
        /// </summary>
        private static Dictionary<string, object> Dict(Dictionary<string, object> root, string key)
        {
            if (!root.ContainsKey(key)) return new Dictionary<string, object>();
            var value = root[key] as Dictionary<string, object>;
            return value ?? new Dictionary<string, object>();
        }
        /// <summary>
        /// Each status request carries a new 32-hex-digit challenge, which replaces
        /// UpdateTrust.Challenge before the request is sent.
        /// </summary>
        private static Dictionary<string, object> StatusPayload()
        {
            UpdateTrust.Challenge = Guid.NewGuid().ToString("N");
            return new Dictionary<string, object> { { "license_challenge", UpdateTrust.Challenge }, { "device_hash", DeviceHash() }, { "device_name", Environment.MachineName }, { "os_version", Environment.OSVersion.VersionString }, { "app_version", AppVersion }, { "hardware_serial", HardwareSerial() } };
        }

        /// <summary>
        /// Prefers the BIOS serial but skips empty values, "Default string" and values containing
        /// "O.E.M.". It then falls back to the product identifying number, taken without that
        /// filter. WMI failures are swallowed, and "" is returned when both give nothing.
        /// </summary>
        public static string HardwareSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                foreach (ManagementObject item in searcher.Get())
                {
                    string value = Convert.ToString(item["SerialNumber"]).Trim();
                    if (value.Length > 0 && !string.Equals(value, "Default string", StringComparison.OrdinalIgnoreCase) && value.IndexOf("O.E.M.", StringComparison.OrdinalIgnoreCase) < 0)
                        return value;
                }
            }
            catch { }
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct"))
                foreach (ManagementObject item in searcher.Get())
                {
                    string value = Convert.ToString(item["IdentifyingNumber"]).Trim();
                    if (value.Length > 0) return value;
                }
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Chooses the text shown for a failed response. An access restriction with a restriction
        /// object gives its reason and id. Otherwise a non-blank message wins, then the built-in
        /// text for a known code, then the raw code. For example, {"error":"invalid_credentials"}
        /// yields the wrong-email-or-password text, and no error key yields "unknown_error".
        /// </summary>
        private static string Error(Dictionary<string, object> response)
        {
            string code = Convert.ToString(response.ContainsKey("error") ? response["error"] : "unknown_error");
            var messages = new Dictionary<string, string>
            {
                { "invalid_or_expired_code", "Код неверный или истёк. Запросите новое письмо." },
                { "email_delivery_failed", "Письмо не отправлено. Попробуйте позже или обратитесь в поддержку." },
                { "email_delivery_unavailable", "Отправка писем временно недоступна." },
                { "already_verified", "Почта уже подтверждена. Закройте окно и войдите." },
                { "invalid_credentials", "Неверный email или пароль." },
                { "email_exists", "Email уже зарегистрирован." },
                { "invalid_registration", "Проверьте имя, email и пароль." },
                { "invalid_license", "Ключ не найден или отключён." },
                { "license_already_claimed", "Ключ уже принадлежит другому аккаунту." },
                { "device_limit_reached", "Достигнут лимит компьютеров." },
                { "too_many_requests", "Слишком много запросов. ElbeVio автоматически сделает паузу." },
                { "unauthorized", "Сессия истекла. Войдите снова." },
                { "license_inactive", "Лицензия или пробный период не активны." },
                { "session_device_mismatch", "Этот сеанс привязан к другому компьютеру." },
                { "support_disabled", "Онлайн-поддержка временно отключена." }, { "conversation_closed", "Обращение закрыто и доступно только для чтения. Создайте новое." },
                { "access_restricted", "Доступ ограничен администратором." }, { "invalid_driver_items", "Сервер отклонил список драйверов. Обновите сервер до 7.11." }, { "driver_item_not_found", "DRV-ID не найден на сервере. Выполните новое сканирование." }, { "command_lease_invalid", "Срок подтверждения команды изменился; клиент запросит её повторно." }, { "command_lease_expired", "Команда будет безопасно доставлена повторно." }, { "not_found", "Сервер не поддерживает этот запрос. Установите миграцию ElbeVio 7.11." }
            };
            if (code == "access_restricted" && response.ContainsKey("restriction"))
            {
                var r = response["restriction"] as Dictionary<string, object>;
                if (r != null) return "Доступ ограничен: " + Convert.ToString(r.ContainsKey("reason") ? r["reason"] : "") + " · " + Convert.ToString(r.ContainsKey("id") ? r["id"] : "");
            }
            if (response.ContainsKey("message") && !string.IsNullOrWhiteSpace(Convert.ToString(response["message"]))) return Convert.ToString(response["message"]);
            return messages.ContainsKey(code) ? messages[code] : code;
        }
        /// <summary>
        /// Returns a stable 64-hex-digit id for this user on this machine. A stored, protected id
        /// is reused when it decrypts and matches the pattern. Otherwise the id is the SHA-256 of
        /// machine name, OS version, MachineGuid and the first product UUID joined by "|", and it
        /// is stored for next time.
        /// </summary>
        public static string DeviceHash()
        {
            string id;
            try
            {
                id = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(DeviceIdPath()), Encoding.UTF8.GetBytes("ElbeVioDeviceV1"), DataProtectionScope.CurrentUser));
                // The pattern guarantees 64 lowercase hex digits, which the 16-character Substring
                // in the worker id relies on.
                if (Regex.IsMatch(id, "^[a-f0-9]{64}$")) return id;
            }
            catch { }
            var parts = new List<string> { Environment.MachineName, Environment.OSVersion.VersionString };
            // An unreadable registry key or WMI query just leaves that part out of the hashed
            // input.
            try { using (var k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography")) parts.Add(Convert.ToString(k.GetValue("MachineGuid"))); } catch { }
            try { using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct")) foreach (ManagementObject o in searcher.Get()) { parts.Add(Convert.ToString(o["UUID"])); break; } } catch { }
            byte[] bytes = Encoding.UTF8.GetBytes(string.Join("|", parts));
            // BitConverter gives "AB-CD-…"; dropping dashes and lower-casing turns the 32 bytes
            // into 64 hex digits.
            string hash; using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            // If storing fails, the hash is still returned, and it is computed again on the next
            // call.
            try { Directory.CreateDirectory(Path.GetDirectoryName(DeviceIdPath())); File.WriteAllBytes(DeviceIdPath(), ProtectedData.Protect(Encoding.UTF8.GetBytes(hash), Encoding.UTF8.GetBytes("ElbeVioDeviceV1"), DataProtectionScope.CurrentUser)); }
            catch { }
            return hash;
        }
        /// <summary>
        /// The cache and device id both live in a GarsaTor folder under the user's local
        /// application data.
        /// </summary>
        private static string CachePath() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor", "license.bin"); }
        private static string DeviceIdPath() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor", "device-id.bin"); }
        private static void DeleteCache() { try { if (File.Exists(CachePath())) File.Delete(CachePath()); } catch { } }
        /// <summary>
        /// Writes the session and licence state as JSON, protected for the current user with the
        /// same entropy LoadCache uses. expires_at prefers the server's expiry, then now plus
        /// MinutesLeft, then now plus DaysLeft, else "". For example, 90 minutes left stores now +
        /// 90 min. Features and entitlements are not written, and write errors propagate to the
        /// caller.
        /// </summary>
        private static void SaveCache()
        {
            var values = new Dictionary<string, object> { { "token", Token }, { "role", Role }, { "name", UserName }, { "plan", Plan }, { "active", Active }, { "license_kind", LicenseKind }, { "license_reason", LicenseReason }, { "license_expires_at", LicenseExpiresAt }, { "license_type", LicenseType }, { "max_devices", MaxDevices }, { "driver_install_limit", DriverInstallLimit }, { "driver_installs_used", DriverInstallsUsed }, { "driver_quota_resets_at", DriverQuotaResetsAt }, { "days_left", DaysLeft }, { "minutes_left", MinutesLeft }, { "seconds_left", SecondsLeft }, { "last_verified", DateTime.UtcNow.ToString("o") }, { "expires_at", !string.IsNullOrWhiteSpace(LicenseExpiresAt) ? LicenseExpiresAt : (MinutesLeft > 0 ? DateTime.UtcNow.AddMinutes(MinutesLeft).ToString("o") : (DaysLeft > 0 ? DateTime.UtcNow.AddDays(DaysLeft).ToString("o") : "")) }, { "latest_version", LatestVersion }, { "update_url", UpdateUrl }, { "update_sha256", UpdateSha256 }, { "update_signer_subject", UpdateSignerSubject }, { "update_signer_thumbprint", UpdateSignerThumbprint }, { "update_notes", UpdateNotes }, { "update_mandatory", UpdateMandatory }, { "update_verification_mode", UpdateVerificationMode }, { "update_file_size", UpdateFileSize }, { "update_auto_launch", UpdateAutoLaunch } };
            byte[] raw = Encoding.UTF8.GetBytes(Json.Serialize(values));
            byte[] protectedBytes = ProtectedData.Protect(raw, Encoding.UTF8.GetBytes("GarsaTor2"), DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath())); File.WriteAllBytes(CachePath(), protectedBytes);
        }
        /// <summary>
        /// A missing file, data protected for another user, or bad JSON all give null, which
        /// TryRestoreAndValidate treats as no session.
        /// </summary>
        private static Dictionary<string, object> LoadCache()
        {
            try
            {
                byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(CachePath()), Encoding.UTF8.GetBytes("GarsaTor2"), DataProtectionScope.CurrentUser);
                return ElbeVioEndpoints.MigrateData(Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(raw)));
            }
            catch { return null; }
        }
    }
    /// <summary>
    /// Outcome of one account or games call: whether the server accepted it, its message, the
    /// listed items and, for a one-time portal link, the address to open.
    /// </summary>
    public sealed class ApiResult { public bool Success; public string Message = ""; public List<Dictionary<string, object>> Items = new List<Dictionary<string, object>>(); public string RedirectUrl = ""; }
}
