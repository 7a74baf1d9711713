/*
 * Holds the data a driver scan produces and gives each item a stable key. DriverIdentity.Prepare
 * sets every DriverRecord's and Finding's ItemKey to a SHA-256 hash of identifying fields. It
 * assigns a random PublicId only where one is blank, so a repeated call keeps existing ids but
 * recomputes keys. Finding and DriverRecord convert themselves into string-keyed dictionaries with
 * snake_case names, and WindowsUpdateOutcome reduces an install result to one success flag.
 */
using System;
using System.Collections.Generic;

namespace GarsaTor {
  public sealed class Finding {
    public string PublicId = "";
    public string ItemKey = "";
    public string Title = "", Subtitle = "", Version = "", AvailableDate = "", DriverProvider = "";
    public string DriverClass = "", TargetOs = "", Source = "", Severity = "", Kind = "";
    public string SourceUrl = "", HardwareId = "", UpdateIdentity = "", InstallType = "";
    public string AutomationMode = "manual", PackageSha256 = "", SignerSubject = "", SignerThumbprint = "";
    public string InstallArguments = "", ExpectedFileVersion = "", OemAgentKey = "";
    public bool Selected;
    /// <summary>
    /// Kind picks item_type: Driver gives windows_update, OemAgent gives oem_agent, and Component
    /// and Vendor map to their lowercase names. Any other Kind, including empty, falls to catalog.
    /// Source is written under both provider and source, and OemAgentKey and ExpectedFileVersion go
    /// into a nested metadata dictionary rather than the top level.
    /// </summary>
    public Dictionary<string, object> ToItemDictionary() {
      return new Dictionary<string, object> {
        {"public_id",PublicId},{"item_key",ItemKey},
        {"item_type",Kind == "Driver" ? "windows_update" : Kind == "OemAgent" ? "oem_agent" : Kind == "Component" ? "component" : Kind == "Vendor" ? "vendor" : "catalog"},
        {"title",Title},{"subtitle",Subtitle},{"provider",Source},{"version",Version},{"source",Source},
        {"kind",Kind},{"severity",Severity},{"hardware_id",HardwareId},{"update_identity",UpdateIdentity},
        {"source_url",SourceUrl},{"install_type",InstallType},{"automation_mode",AutomationMode},{"package_sha256",PackageSha256},
        {"signer_subject",SignerSubject},{"signer_thumbprint",SignerThumbprint},{"install_arguments",InstallArguments},
        {"metadata",new Dictionary<string,object>{{"oem_agent_key",OemAgentKey},{"expected_file_version",ExpectedFileVersion}}}
      };
    }
  }

  public sealed class DriverRecord {
    public string Manufacturer = "";
    public List<string> CompatibleIds = new List<string>();
    public string Subsys = "";
    public string PublicId = "";
    public string ItemKey = "";
    public string DeviceId = "";
    public string DeviceName = "";
    public string Provider = "";
    public string DeviceClass = "";
    public string Version = "";
    public string Date = "";
    public string InfName = "";
    public string Signer = "";
    public string Status = "";
    public int? ProblemCode = null;
    public bool IsSigned = false;
    public List<string> HardwareIds = new List<string>();
    /// <summary>
    /// Windows' own verdict on the device: a nonzero code is an error, zero means working, and no
    /// code means the state was not read.
    /// </summary>
    [System.Web.Script.Serialization.ScriptIgnore]
    public string ProblemText { get { return ProblemCode.HasValue && ProblemCode.Value != 0 ? "Windows: ошибка " + ProblemCode : ProblemCode.HasValue ? "Windows: устройство работает" : "Состояние не получено"; } }
    /// <summary>
    /// Both id lists are copied to arrays, and ProblemCode is written as it is, so a code that was
    /// never read appears as null.
    /// </summary>
    public Dictionary<string, object> ToDictionary() {
      return new Dictionary<string, object> {
        {"public_id",PublicId},{"item_key",ItemKey},{"device_name",DeviceName},{"device_id",DeviceId},
        {"problem_code",ProblemCode},{"manufacturer",Manufacturer},{"compatible_ids",CompatibleIds.ToArray()},{"subsys",Subsys},
        {"provider",Provider},{"device_class",DeviceClass},{"version",Version},{"date",Date},
        {"inf_name",InfName},{"signer",Signer},{"status",Status},{"is_signed",IsSigned},{"hardware_ids",HardwareIds.ToArray()}
      };
    }
  }

  /// <summary>
  /// Text fields start with placeholder values and lists start empty, so a partly filled result has
  /// no null members.
  /// </summary>
  public sealed class ScanResult {
    public string Manufacturer = "Компьютер", Model = "Windows PC", Windows = "Windows";
    public string Bios = "—", Processor = "—", Graphics = "—", Memory = "—", Storage = "—";
    public string Battery = "Нет данных", Uptime = "—";
    public string SerialNumber = "";
    public int ProblemDevices = 0;
    public DateTime Completed;
    public List<Finding> Findings = new List<Finding>();
    public Dictionary<string,string> SourceErrors = new Dictionary<string,string>();
    public List<string> Problems = new List<string>();
    public List<string> Drivers = new List<string>();
    public List<DriverRecord> DriverRecords = new List<DriverRecord>();
    public List<string> HardwareIds = new List<string>();
  }

  public static class DriverIdentity {
    public static void Prepare(ScanResult scan) {
      foreach (var record in scan.DriverRecords) {
        // The key comes only from name, provider, class and INF, lowercased, so two records with
        // the same four values share one ItemKey even if their DeviceId differs.
        record.ItemKey = Hash((record.DeviceName + "|" + record.Provider + "|" + record.DeviceClass + "|" + record.InfName).ToLowerInvariant());
        if (string.IsNullOrWhiteSpace(record.PublicId)) { record.PublicId = NewId(); }
      }
      foreach (var finding in scan.Findings) {
        // A Windows Update identity, when present, is the whole basis. Otherwise five fields are
        // joined with '|': for example, title Audio, source WU, version 1.0, kind Driver and
        // hardware id X give 'audio|wu|1.0|driver|x' before hashing.
        var basis = !string.IsNullOrWhiteSpace(finding.UpdateIdentity)
          ? finding.UpdateIdentity
          : finding.Title + "|" + finding.Source + "|" + finding.Version + "|" + finding.Kind + "|" + finding.HardwareId;
        finding.ItemKey = Hash(basis.ToLowerInvariant());
        if (string.IsNullOrWhiteSpace(finding.PublicId)) { finding.PublicId = NewId(); }
      }
    }
    public static string Hash(string value) {
      using (var sha = System.Security.Cryptography.SHA256.Create()) {
        // Null hashes as the empty string, and the result is always 64 lowercase hex characters:
        // the 32-byte digest with BitConverter's dashes removed.
        return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value ?? ""))).Replace("-", "").ToLowerInvariant();
      }
    }
    /// <summary>
    /// Keeps 24 of the GUID's 32 hex digits, uppercased, so ids read DRV- followed by 24 characters
    /// from 0-9 and A-F.
    /// </summary>
    private static string NewId() { return "DRV-" + Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant(); }
  }

  public sealed class WindowsUpdateItem {
    public string Title = "", Version = "", Date = "", Categories = "", UpdateId = "";
    public string HardwareId = "", Manufacturer = "", Model = "", DriverClass = "";
    public bool IsDriver = false, IsOptional = false, BrowseOnly = false, AutoSelectOnWebSites = false, IsAssigned = false;
  }

  public sealed class WindowsUpdateOutcome {
    public string UpdateId = "";
    public string Title = "";
    public int ResultCode = 0;
    public int HResult = 0;
    /// <summary>
    /// Only result code 2 with a non-negative HResult counts as success; any other code, or code 2
    /// with a negative HResult, is a failure.
    /// </summary>
    public bool Succeeded { get { return ResultCode == 2 && HResult >= 0; } }
  }
}
