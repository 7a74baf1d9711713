using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Resources;
using System.Windows;

namespace GarsaTor {
  /// <summary>
  /// Remembers when a finding was last resolved, as key-tab-UTC-ticks lines; Gate serializes the
  /// read-modify-write within this process only.
  /// </summary>
  public static class DriverResolutionCache {
    private static readonly object Gate = new object();
    /// <summary>
    /// Creates the folder on every access so that both reading and writing can assume it exists.
    /// </summary>
    private static string FilePath {
      get {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaTor");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "driver-resolution.tsv");
      }
    }

    public static void Clear() {
      try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }
    public static string Key(Finding finding) {
      if (finding == null) return "";
      // Picks the most specific identity available, in order: OEM agent key (only in oem_agent
      // mode), update identity, hardware id, then kind plus title. The prefixes stop equal strings
      // from different sources from colliding.
      string basis = finding.AutomationMode == "oem_agent" && !string.IsNullOrWhiteSpace(finding.OemAgentKey) ? "oem|" + finding.OemAgentKey
                   : !string.IsNullOrWhiteSpace(finding.UpdateIdentity) ? "wu|" + finding.UpdateIdentity
                   : !string.IsNullOrWhiteSpace(finding.HardwareId) ? "hw|" + finding.HardwareId
                   : "item|" + finding.Kind + "|" + finding.Title;
      return DriverIdentity.Hash(basis.ToLowerInvariant());
    }
    public static bool IsFresh(Finding finding, double hours) { return IsFreshKey(Key(finding), hours); }
    public static bool IsFreshKey(string key, double hours) {
      if (string.IsNullOrWhiteSpace(key)) return false;
      lock (Gate) {
        var values = Read();
        // The window is clamped to at least 0.05 hours (3 minutes), so zero or a negative value
        // cannot make every entry count as stale at once.
        DateTime stamp; return values != null && values.TryGetValue(key, out stamp) && stamp > DateTime.UtcNow.AddHours(-Math.Max(0.05, hours));
      }
    }
    public static void Mark(Finding finding, string state) { MarkKey(Key(finding), state); }
    public static void MarkKey(string key, string state) {
      if (string.IsNullOrWhiteSpace(key)) return;
      // The state is only logged; the file stores just the time, so every state counts the same
      // for IsFresh. A file that cannot be read is left as it is rather than overwritten.
      lock (Gate) { var values = Read(); if (values != null) { values[key] = DateTime.UtcNow; Write(values); }
        // Only the first 12 hex characters of the key go to the log.
        UpdateLog.Write("driver.cache", state + " · " + key.Substring(0, Math.Min(12, key.Length))); }
    }
    private static Dictionary<string, DateTime> Read() {
      var values = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
      // A file that cannot be read gives null: no entry counts as fresh and none is written over it.
      try {
        if (!File.Exists(FilePath)) return values;
        foreach (var raw in File.ReadAllLines(FilePath, Encoding.UTF8)) {
          var parts = raw.Split('\t'); long ticks; DateTime value;
          if (parts.Length >= 2 && long.TryParse(parts[1], out ticks)) {
            // Entries older than 7 days are dropped on read, and ticks out of range are skipped.
            try { value = new DateTime(ticks, DateTimeKind.Utc); if (value > DateTime.UtcNow.AddDays(-7)) values[parts[0]] = value; } catch { }
          }
        }
      } catch { return null; }
      return values;
    }
    private static void Write(Dictionary<string, DateTime> values) {
      try {
        // Keeps the newest 2500 entries; ticks are written in the invariant culture so they parse
        // the same under any locale.
        File.WriteAllLines(FilePath, values.OrderByDescending(x => x.Value).Take(2500)
          .Select(x => x.Key + "\t" + x.Value.Ticks.ToString(CultureInfo.InvariantCulture)).ToArray(), Encoding.UTF8);
      } catch { }
    }
  }
}
