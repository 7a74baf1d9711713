/*
 * Exchanges driver-scan data with a licensing server and turns its replies into findings on a
 * ScanResult. SyncInventory posts the machine inventory and then the findings, copying
 * server-issued ids back onto driver records and findings by ItemKey. Each Enrich method calls one
 * endpoint, filters the reply entries (absolute https URL, matching Hardware ID, architecture or
 * manufacturer) and appends Finding objects to scan.Findings, storing exceptions in
 * scan.SourceErrors under its own key instead of throwing. Operation and DriverResult record
 * install progress in the local journal and on the server, and neither lets a network failure
 * escape. OfficialDriverCatalog runs the catalog enrichment separately and merges only findings
 * whose source URL and Hardware ID pair is new.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows;
using System.Text.RegularExpressions;

namespace GarsaTor
{
    /// <summary>
    /// Declares no fields; every method reads and writes only the ScanResult or Finding it is
    /// given, plus calls to LicenseClient and the journals.
    /// </summary>
    public static class CloudSync
    {
        /// <summary>
        /// health may be null, in which case health_score is sent as null, disk_health as "unknown"
        /// and error_events as 0. An exception from either post is stored under
        /// SourceErrors["InventorySync"] and journaled rather than thrown, so a scan still
        /// completes when the server is unreachable.
        /// </summary>
        public static void SyncInventory(ScanResult scan, AdvancedSnapshot health)
        {
            try
            {
                // Called before the driver records are serialized below; SyncDriverItems calls it
                // again on the same scan later in this path.
                DriverIdentity.Prepare(scan);
                var inventory = new Dictionary<string, object> {
                    {"device_name", Environment.MachineName}, {"manufacturer", scan.Manufacturer}, {"model", scan.Model},
                    {"os_name", scan.Windows}, {"os_build", Environment.OSVersion.Version.ToString()},
                    {"bios", scan.Bios}, {"processor", scan.Processor}, {"memory_bytes", MemoryBytes()},
                    {"hardware_serial", LicenseClient.HardwareSerial()},
                    {"drivers", scan.DriverRecords.Select(x => x.ToDictionary()).ToArray()},
                    {"driver_summary", scan.Drivers.ToArray()}, {"hardware_ids", scan.HardwareIds.ToArray()}, {"problems", scan.Problems.ToArray()},
                    {"health_score", health == null ? (int?)null : health.HealthScore},
                    {"disk_health", health == null ? "unknown" : health.DiskHealth},
                    {"error_events", health == null ? 0 : health.ErrorEvents}
                };
                var r = LicenseClient.ApiPost("/inventory/sync", new Dictionary<string, object> { { "device_hash", LicenseClient.DeviceHash() }, { "inventory", inventory } });
                object ids; Dictionary<string, object> idMap;
                // A missing driver_ids entry, or one that is not a string-keyed dictionary, is not
                // treated as an error: records simply keep their current PublicId. Records whose
                // ItemKey is absent from the map are left unchanged.
                if (r.TryGetValue("driver_ids", out ids) && (idMap = ids as Dictionary<string, object>) != null)
                    foreach (var d in scan.DriverRecords)
                        if (idMap.ContainsKey(d.ItemKey)) d.PublicId = Convert.ToString(idMap[d.ItemKey]);
                // Runs only after the inventory post has succeeded; an exception thrown here is
                // caught by the handler below and reported as InventorySync.
                SyncDriverItems(scan);
            }
            catch (Exception ex)
            {
                scan.SourceErrors["InventorySync"] = ex.Message;
                Journal714.Record("inventory.sync", "failed", "Сведения о драйверах не переданы серверу: " + ex.Message);
            }
        }
        /// <summary>
        /// Posts at most the first 1800 findings, but then walks every finding when applying the
        /// returned ids, so a finding past that limit gets an id only if the server returns its
        /// ItemKey. This method has no try/catch of its own, so a failed post throws to the caller.
        /// </summary>
        public static void SyncDriverItems(ScanResult scan)
        {
            DriverIdentity.Prepare(scan);
            var r = LicenseClient.ApiPost("/drivers/items/sync", new Dictionary<string, object> {
                { "device_hash", LicenseClient.DeviceHash() },
                { "items", scan.Findings.Take(1800).Select(x => x.ToItemDictionary()).ToArray() }
            });
            object obj; Dictionary<string, object> map;
            // Without an ids dictionary in the reply, nothing on the scan is changed.
            if (!r.TryGetValue("ids", out obj) || (map = obj as Dictionary<string, object>) == null) return;
            foreach (var f in scan.Findings)
                if (map.ContainsKey(f.ItemKey)) f.PublicId = Convert.ToString(map[f.ItemKey]);
        }
        /// <summary>
        /// Sends the scan's Hardware IDs to the catalog endpoint and turns two reply lists into
        /// findings: sources become unselected manual reference links, and matches become install
        /// candidates. Any exception is stored under SourceErrors["EnrichCatalog"], and findings
        /// added before that exception remain in the list.
        /// </summary>
        public static void EnrichCatalog(ScanResult scan)
        {
            try
            {
                var r = LicenseClient.ApiPost("/catalog/match", new Dictionary<string, object> { { "hardware_ids", scan.HardwareIds.ToArray() } });
                object sources;
                // sources must be enumerable. Each entry that is not a string-keyed dictionary, or
                // that lacks an absolute https URL, is skipped.
                if (r.TryGetValue("sources", out sources) && sources is IEnumerable)
                    foreach (var item in (IEnumerable)sources)
                    {
                        Dictionary<string, object> m = item as Dictionary<string, object>;
                        if (m == null) continue;
                        string url = Convert.ToString(m.ContainsKey("source_url") ? m["source_url"] : "");
                        Uri officialUrl;
                        // Uri.Scheme comes back in lowercase, so this ordinal comparison with
                        // "https" also accepts a scheme written in upper case in the source text.
                        if (!Uri.TryCreate(url, UriKind.Absolute, out officialUrl) || officialUrl.Scheme != Uri.UriSchemeHttps) continue;
                        scan.Findings.Add(new Finding { Title = Convert.ToString(m.ContainsKey("source_name") ? m["source_name"] : "Каталог"), Source = Convert.ToString(m.ContainsKey("vendor") ? m["vendor"] : "Производитель"), SourceUrl = officialUrl.AbsoluteUri, Kind = "SourceCatalog", AutomationMode="manual", Selected = false, Subtitle = "Справочный каталог. Выберите точную модель оборудования." });
                    }
                object matches;
                // A reply without matches still keeps the source entries added above.
                if (!r.TryGetValue("matches", out matches) || matches == null) return;
                var enumerable = matches as System.Collections.IEnumerable;
                if (enumerable == null) return;
                foreach (var item in enumerable)
                {
                    var m = item as Dictionary<string, object>; if (m == null) continue;
                    string url = Convert.ToString(m.ContainsKey("source_url") ? m["source_url"] : "");
                    Uri officialUrl;
                    if (!Uri.TryCreate(url, UriKind.Absolute, out officialUrl) || !string.Equals(officialUrl.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) continue;
                    string title = Convert.ToString(m.ContainsKey("device_name") ? m["device_name"] : "Проверенный драйвер");
                    string vendor = Convert.ToString(m.ContainsKey("vendor") ? m["vendor"] : "OEM");
                    string version = Convert.ToString(m.ContainsKey("latest_version") ? m["latest_version"] : "Новое");
                    string target = Convert.ToString(m.ContainsKey("os_family") ? m["os_family"] : "");
                    // TargetMatches decides whether the entry fits this machine's architecture and
                    // Windows build; entries it rejects are dropped. An absent os_family is passed
                    // as an empty string.
                    if (!DriverCandidates719.TargetMatches(target, DriverCandidates719.Architecture(), DriverCandidates719.WindowsBuild())) continue;
                    string mode = Convert.ToString(m.ContainsKey("automation_mode") ? m["automation_mode"] : "manual");
                    string sha = Convert.ToString(m.ContainsKey("package_sha256") ? m["package_sha256"] : "");
                    string signer = Convert.ToString(m.ContainsKey("signer_subject") ? m["signer_subject"] : "");
                    string thumb = Convert.ToString(m.ContainsKey("signer_thumbprint") ? m["signer_thumbprint"] : "");
                    // A match counts as verified only when all four conditions hold: mode is
                    // exactly verified_package, sha is 64 hex digits, a signer subject is
                    // non-blank, and the thumbprint is 40 to 128 hex digits. Example:
                    // verified_package with a 63-character hash fails, so the entry takes the
                    // fallback modes below.
                    bool verified = mode == "verified_package" && Regex.IsMatch(sha, "^[a-fA-F0-9]{64}$") && !string.IsNullOrWhiteSpace(signer) && Regex.IsMatch(thumb ?? "", "^[a-fA-F0-9]{40,128}$");
                    string hardware = Convert.ToString(m.ContainsKey("hardware_id") ? m["hardware_id"] : "");
                    // Added only when hardware_id equals one of the scan's own Hardware IDs,
                    // ignoring case. AutomationMode becomes verified_package when verified;
                    // otherwise oem_agent, if the server asked for it and gave a non-blank
                    // oem_agent_key; otherwise auto_resolve. Only verified matches start selected.
                    if (scan.HardwareIds.Any(id => string.Equals(id, hardware, StringComparison.OrdinalIgnoreCase))) scan.Findings.Add(new Finding {
                        TargetOs = Convert.ToString(m.ContainsKey("os_family") ? m["os_family"] : ""),
                        AvailableDate = Convert.ToString(m.ContainsKey("release_date") ? m["release_date"] : ""),
                        DriverProvider = vendor, DriverClass = Convert.ToString(m.ContainsKey("device_class") ? m["device_class"] : ""), Title = title, Subtitle = "Каталог совместимости · " + vendor + (verified ? " · подписанный пакет" : " · Pulse AutoRoute найдёт официальный пакет"), Version = version, Source = "ElbeVio Catalog", Severity = Convert.ToString(m.ContainsKey("severity") ? m["severity"] : "recommended"),
                        Kind = "Catalog", SourceUrl = officialUrl.AbsoluteUri, HardwareId = hardware,
                        InstallType = Convert.ToString(m.ContainsKey("install_type") ? m["install_type"] : ""),
                        AutomationMode = verified ? "verified_package" : (mode == "oem_agent" && !string.IsNullOrWhiteSpace(Convert.ToString(m.ContainsKey("oem_agent_key")?m["oem_agent_key"]:"")) ? "oem_agent" : "auto_resolve"),
                        PackageSha256 = sha, SignerSubject = signer, SignerThumbprint = thumb,
                        InstallArguments = Convert.ToString(m.ContainsKey("install_arguments") ? m["install_arguments"] : ""),
                        ExpectedFileVersion = Convert.ToString(m.ContainsKey("expected_file_version") ? m["expected_file_version"] : ""),
                        OemAgentKey = Convert.ToString(m.ContainsKey("oem_agent_key") ? m["oem_agent_key"] : ""),
                        Selected = verified
                    });
                }
            }
            catch (Exception ex) { scan.SourceErrors["EnrichCatalog"] = ex.Message; }
        }
        /// <summary>
        /// Turns registry matches into optional, unselected Vendor findings, at most one per
        /// device. Each hardware_id is looked up among the scan's driver records; when a record is
        /// found, its DeviceId is the dedup key, so matches for two Hardware IDs of one device give
        /// a single finding. Without a record, the Hardware ID itself is the key, and the title
        /// falls back to vendor plus category.
        /// </summary>
        public static void EnrichRegistry(ScanResult scan)
        {
            try
            {
                var r = LicenseClient.ApiPost("/driver-registry", new Dictionary<string,object>{{"hardware_ids",scan.HardwareIds.ToArray()}});
                object matches;
                if (!r.TryGetValue("matches", out matches)) return;
                var items = matches as IEnumerable; if (items == null) return;
                var produced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in items)
                {
                    var m = item as Dictionary<string, object>; if (m == null) continue;
                    string hardware = Convert.ToString(m.ContainsKey("hardware_id") ? m["hardware_id"] : "");
                    var device = scan.DriverRecords.FirstOrDefault(x => x.HardwareIds.Any(id => string.Equals(id, hardware, StringComparison.OrdinalIgnoreCase)));
                    string id = device == null ? hardware : device.DeviceId;
                    // Blank keys and keys already seen are skipped. The key is added to produced
                    // before the URL checks, so a device whose first match has an unusable URL is
                    // not tried again with a later match.
                    if (string.IsNullOrWhiteSpace(id) || !produced.Add(id)) continue;
                    string vendor = Convert.ToString(m.ContainsKey("vendor_name")?m["vendor_name"]:"Производитель");
                    string category = Convert.ToString(m.ContainsKey("category")?m["category"]:"hardware");
                    string url = Convert.ToString(m.ContainsKey("official_url")?m["official_url"]:"");
                    Uri safe; if (!Uri.TryCreate(url, UriKind.Absolute, out safe)) continue;
                    if (safe.Scheme != Uri.UriSchemeHttps) continue;
                    // Name and version come from the scan's driver record when one was found,
                    // otherwise from the registry entry.
                    string deviceName = device == null ? vendor + " " + category : device.DeviceName;
                    string title = "Проверить необязательный драйвер: " + deviceName;
                    const string sub = "Автопоиск по Hardware ID · {0} · сначала Windows Update, затем OEM-агент";
                    scan.Findings.Add(new Finding { Title = title, Subtitle = string.Format(sub, vendor), Version = device == null ? "проверить" : device.Version, Source = "Pulse AutoRoute", Severity = "Необязательно", Kind = "Vendor", SourceUrl = safe.AbsoluteUri, HardwareId = hardware, InstallType = "auto_resolve", AutomationMode = "auto_resolve", Selected = false });
                    // The count includes keys rejected by the URL checks, so fewer than 1000
                    // findings may have been added when the loop stops.
                    if (produced.Count >= 1000) break;
                }
            }
            catch (Exception ex) { scan.SourceErrors["EnrichRegistry"] = ex.Message; }
        }
        /// <summary>
        /// Adds the locally known essential components first, outside the try, so an exception
        /// there reaches the caller. Server components follow: entries of category oem_utility
        /// become manual Companion links, and every other entry becomes an optional WinGet package
        /// finding once it passes the filters below.
        /// </summary>
        public static void EnrichComponents(ScanResult scan)
        {
            EssentialComponents718.Add(scan);
            try
            {
                var r = LicenseClient.ApiGet("/system-components");
                object obj; if (!r.TryGetValue("components", out obj)) return;
                var enumerable = obj as System.Collections.IEnumerable; if (enumerable == null) return;
                foreach (var item in enumerable)
                {
                    var m = item as Dictionary<string, object>; if (m == null) continue;
                    string vendor = Convert.ToString(m.ContainsKey("vendor") ? m["vendor"] : "");
                    string category = Convert.ToString(m.ContainsKey("category") ? m["category"] : "");
                    if (category == "oem_utility")
                    {
                        string url = Convert.ToString(m.ContainsKey("official_url") ? m["official_url"] : "");
                        // Companion entries keep official_url exactly as received, which may be
                        // empty, and are added without checking for an existing title.
                        scan.Findings.Add(new Finding { Title = Convert.ToString(m.ContainsKey("component_name") ? m["component_name"] : "Системный компонент"), Source = vendor, Kind = "Companion", AutomationMode="manual", SourceUrl = url, Selected = false });
                    }
                    else
                    {
                        string name = Convert.ToString(m.ContainsKey("component_name") ? m["component_name"] : "Системный компонент");
                        string url = Convert.ToString(m.ContainsKey("official_url") ? m["official_url"] : "");
                        Uri uri;
                        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps) continue;
                        // A title that already exists, from EssentialComponents718 or an earlier
                        // entry, suppresses this one; titles are compared ignoring case.
                        if (scan.Findings.Any(x => string.Equals(x.Title, name, StringComparison.OrdinalIgnoreCase))) continue;
                        // architecture defaults to any. arm64 entries need an Arm64 OS, x64
                        // entries need any 64-bit OS (which includes 64-bit Arm), and every other
                        // value passes.
                        string arch = Convert.ToString(m.ContainsKey("architecture") ? m["architecture"] : "any").ToLowerInvariant();
                        if (arch == "arm64" && !System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().Equals("Arm64", StringComparison.OrdinalIgnoreCase)) continue;
                        if (arch == "x64" && !Environment.Is64BitOperatingSystem) continue;
                        string id = Convert.ToString(m.ContainsKey("detection_hint") ? m["detection_hint"] : "").Trim();
                        // The detection_hint becomes the WinGet package id stored in OemAgentKey.
                        // It must be 3 to 120 characters, start with a letter or digit, and
                        // contain only letters, digits, dot, underscore, plus or hyphen. Example:
                        // "Vendor.Tool" passes, while "ab" is too short and is skipped.
                        if (!Regex.IsMatch(id, "^[A-Za-z0-9][A-Za-z0-9._+-]{2,119}$")) continue;
                        string note = Convert.ToString(m.ContainsKey("recommendation") ? m["recommendation"] : "Устанавливайте только при необходимости.");
                        scan.Findings.Add(new Finding {
                            Title = name, Subtitle = note + " · официальный пакет " + id,
                            Version = "WinGet",
                            Source = vendor + " · WinGet", Severity = "Необязательно", Kind = "Component",
                            SourceUrl = uri.AbsoluteUri, AutomationMode = "winget_package", InstallType = "winget", OemAgentKey = id,
                            Selected = false
                        });
                    }
                }
            }
            catch (Exception ex) { scan.SourceErrors["EnrichComponents"] = ex.Message; }
        }
        /// <summary>
        /// Adds one selected OemAgent finding for each server agent whose vendor matches the scan's
        /// manufacturer. Agent keys already present as OemAgent findings are skipped, so a second
        /// run adds nothing. Installed state changes only the subtitle and version text.
        /// </summary>
        public static void EnrichOemAgents(ScanResult scan)
        {
            try
            {
                var r = LicenseClient.ApiGet("/oem-agents");
                object obj; if (!r.TryGetValue("agents", out obj)) return;
                var enumerable = obj as System.Collections.IEnumerable; if (enumerable == null) return;
                foreach (var item in enumerable)
                {
                    var m = item as Dictionary<string, object>; if (m == null) continue;
                    string vendor = Convert.ToString(m.ContainsKey("vendor") ? m["vendor"] : "");
                    if (!DriverCoverage712.ManufacturerMatches(scan.Manufacturer, vendor)) continue;
                    string key = Convert.ToString(m.ContainsKey("agent_key") ? m["agent_key"] : "");
                    string name = Convert.ToString(m.ContainsKey("display_name") ? m["display_name"] : "OEM Update");
                    string url = Convert.ToString(m.ContainsKey("official_url") ? m["official_url"] : "");
                    // Evaluated before the duplicate check, so it also runs for agents that are
                    // then skipped.
                    bool installed = OemDriverAgent.IsInstalled(key);
                    if (scan.Findings.Any(x => x.Kind == "OemAgent" && x.OemAgentKey == key)) continue;
                    scan.Findings.Add(new Finding {
                        Title = name + " — автоматические драйверы",
                        Subtitle = installed ? "Официальный агент найден · установка только драйверов без BIOS" : "ElbeVio автоматически установит официальный агент через WinGet, проверит издателя и запустит драйверный режим",
                        Version = installed ? "готово" : "автоподготовка", Source = name, Severity = "Рекомендуется", Kind = "OemAgent",
                        SourceUrl = url, OemAgentKey = key, InstallType = "oem_tool", AutomationMode = "oem_agent",
                        InstallArguments = Convert.ToString(m.ContainsKey("install_arguments") ? m["install_arguments"] : ""), Selected = true
                    });
                }
            }
            catch (Exception ex) { scan.SourceErrors["EnrichOemAgents"] = ex.Message; }
        }
        /// <summary>
        /// Records one stage of a named operation, first in the local journal: created maps to
        /// started, completed and failed map to themselves, and anything else maps to running. The
        /// stage is then sent to the server and to client telemetry. Both calls share one try, so
        /// if the post throws, telemetry is skipped, and every exception is discarded.
        /// </summary>
        public static void Operation(string operationId, string operation, string stage, Dictionary<string, object> details)
        {
            Journal714.Record("drivers.operation", stage == "created" ? "started" : stage == "completed" ? "completed" : stage == "failed" ? "failed" : "running", operation + " · " + stage, new Dictionary<string,object>{{"operation_id",operationId},{"details",details}});
            // For telemetry, rollback_started maps to rolled_back and created to created. Progress
            // is 100 for completed, 0 for failed and 50 otherwise. An error text is sent only for
            // failed stages whose details contain an error key. Example: rollback_started is
            // journaled as running but reported as rolled_back at 50.
            try { LicenseClient.ApiPost("/operations", new Dictionary<string, object> {
                {"operation_id", operationId}, {"operation", operation}, {"stage", stage}, {"device_hash", LicenseClient.DeviceHash()}, {"app_version", LicenseClient.AppVersion}, {"details", details ?? new Dictionary<string, object>()}
            }); string lifecycle = stage=="completed"?"completed":stage=="failed"?"failed":stage=="rollback_started"?"rolled_back":stage=="created"?"created":"running"; ClientTelemetry.ActionUpdate(operationId,operation,operation,lifecycle,lifecycle=="completed"?100:lifecycle=="failed"?0:50,stage,0,details,lifecycle=="failed"&&details!=null&&details.ContainsKey("error")?Convert.ToString(details["error"]):"");
            }
            catch { }
        }
        /// <summary>
        /// Details are copied before the finding's fields are written in, so the caller's
        /// dictionary is left as it was. Those field keys override any caller value with the same
        /// name.
        /// </summary>
        public static void DriverResult(Finding finding, string operationId, string state, string channel, string resultCode = "", string error = "", Dictionary<string, object> details = null)
        {
            var safe=details==null?new Dictionary<string,object>():new Dictionary<string,object>(details);
            safe["driver_id"]=finding.PublicId;safe["operation_id"]=operationId;safe["title"]=finding.Title;safe["version"]=finding.Version;
            safe["compatibility_id"]=finding.HardwareId;safe["update_identity"]=finding.UpdateIdentity;safe["package_sha256"]=finding.PackageSha256;
            safe["source"]=finding.Source;safe["channel"]=channel;safe["stage"]=state;safe["result_code"]=resultCode;safe["error"]=error;
            // installed maps to completed, failed to failed, skipped to partial and selected to
            // started; any other state maps to running.
            string journalState = state=="installed"?"completed":state=="failed"?"failed":state=="skipped"?"partial":state=="selected"?"started":"running";
            Journal714.Record("driver.install",journalState,finding.Title+" · "+state+(string.IsNullOrEmpty(error)?"":" · "+error),safe);
            // The journal entry and permit transition happen before, and independently of, the
            // network calls below.
            DriverPermits713.Transition(finding,operationId,state,channel);
            try
            {
                // A finding without a PublicId, for example one whose ItemKey no sync reply
                // included, is not sent; the exception only reaches the update log.
                if(string.IsNullOrWhiteSpace(finding.PublicId))throw new InvalidOperationException("Нет постоянного DRV-ID.");
                var r=new Dictionary<string,object>{{"driver_id",finding.PublicId},{"device_hash",LicenseClient.DeviceHash()},{"operation_id",operationId},{"action_id",operationId},{"state",state},{"stage",state},{"channel",channel},{"result_code",resultCode??""},{"error_code",resultCode??""},{"error",error??""},{"details",safe}};
                // The same payload goes to the result endpoint and then to the install journal. A
                // journal failure is logged separately and does not affect the result post, while
                // a failure of the first post skips the journal post.
                LicenseClient.ApiPost("/drivers/items/result",r);try{LicenseClient.ApiPost("/driver-install/journal",r);}catch(Exception jex){UpdateLog.Write("driver.journal.retry",jex.Message);}
            }
            catch(Exception ex){UpdateLog.Write("driver.result.retry",ex.Message);}
        }
        /// <summary>
        /// Asks the server for the report of one install operation, built from the item results
        /// already posted under its id; withLog attaches the local update log.
        /// </summary>
        public static Dictionary<string, object> CreateInstallReport(string operationId, bool withLog)
        {
            // Exceptions from reading the log or from the post are not caught here and reach the
            // caller; a log file that does not exist is simply left out.
            var report = new Dictionary<string, object> { { "action_id", operationId }, { "report_type", "driver_install" }, { "device_name", Environment.MachineName }, { "app_version", LicenseClient.AppVersion } };
            if (withLog && System.IO.File.Exists(UpdateLog.PathValue)) report["log"] = System.IO.File.ReadAllText(UpdateLog.PathValue);
            return LicenseClient.ApiPost("/reports", new Dictionary<string, object> { { "device_hash", LicenseClient.DeviceHash() }, { "consent_version", "7.11-user-report" }, { "report", report } });
        }
        static bool VersionAtLeast(string installed,string available)
        {
            try
            {
                string a=Regex.Match(installed??"","\\d+(?:\\.\\d+){1,3}").Value;
                string b=Regex.Match(available??"","\\d+(?:\\.\\d+){1,3}").Value;
                if(a==""||b=="")return false;
                int[] x=a.Split('.').Select(int.Parse).Concat(new[]{0,0,0,0}).Take(4).ToArray();
                int[] y=b.Split('.').Select(int.Parse).Concat(new[]{0,0,0,0}).Take(4).ToArray();
                for(int i=0;i<4;i++){if(x[i]>y[i])return true;if(x[i]<y[i])return false;}
                return true;
            }catch{return false;}
        }
        /// <summary>
        /// Returns TotalPhysicalMemory of the first Win32_ComputerSystem instance, or 0 when the
        /// query fails or returns nothing; that 0 is then sent as memory_bytes.
        /// </summary>
        static long MemoryBytes()
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                    foreach (ManagementObject o in s.Get()) return Convert.ToInt64(o["TotalPhysicalMemory"]);
            }
            catch { }
            return 0;
        }
    }
    /// <summary>
    /// Adds the server catalog's exact matches for this PC that the scan does not list yet (same
    /// source URL and Hardware ID).
    /// </summary>
    public static class OfficialDriverCatalog
    {
        /// <summary>
        /// Enrichment runs against a fresh ScanResult that carries only the scan's Hardware IDs, so
        /// its findings can be compared with the existing ones before merging. Its errors are
        /// copied over and replace any earlier EnrichCatalog entry in scan.
        /// </summary>
        public static void AddIfMissing(ScanResult scan)
        {
            var catalog = new ScanResult { HardwareIds = scan.HardwareIds };
            CloudSync.EnrichCatalog(catalog);
            foreach (var error in catalog.SourceErrors) scan.SourceErrors[error.Key] = error.Value;
            // Source URL and Hardware ID are both compared ignoring case. Because each added
            // finding joins scan.Findings, later catalog findings with the same pair are skipped
            // as well.
            foreach (var finding in catalog.Findings)
                if (!scan.Findings.Any(f => string.Equals(f.SourceUrl, finding.SourceUrl, StringComparison.OrdinalIgnoreCase) && string.Equals(f.HardwareId, finding.HardwareId, StringComparison.OrdinalIgnoreCase))) scan.Findings.Add(finding);
        }
    }
}
